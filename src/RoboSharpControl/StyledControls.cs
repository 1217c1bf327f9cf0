/*
 * Custom WinForms controls. PolarityButton is a checkbox drawn as a flat button in one of three
 * modes fixed at construction. Those modes are a Stepper/SERVO drive toggle that raises
 * DriveModePicked on user changes, a CW/CCW direction toggle, or a home-sense selector that cycles
 * Low, None and High on each click. Changes made through Mode set the applying flag so the change
 * handlers skip them. PopupTabControl owner-draws fixed-size tabs with a light fill for the
 * selected tab and a darker fill for the rest.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace RoboSharpControl {
    internal sealed class PolarityButton : CheckBox
    {
        /// <summary>
        /// Back colours per state: ColorLow, ColorHigh and ColorNone mark the home-sense states,
        /// ColorCw the direction toggle, and ColorStepper and ColorServo the drive states.
        /// </summary>
        public static readonly Color ColorLow = Color.FromArgb(255, 128, 255, 255);
        public static readonly Color ColorHigh = Color.FromArgb(255, 192, 192, 255);
        public static readonly Color ColorNone = Color.Gray;
        public static readonly Color ColorCw = Color.FromArgb(192, 255, 255);
        public static readonly Color ColorStepper = Color.LimeGreen;
        public static readonly Color ColorServo = Color.LightBlue;

        /// <summary>
        /// threeState selects home-sense mode and driveMode the drive toggle; neither changes after
        /// construction. applying is set while code changes Checked so that the CheckedChanged
        /// handlers ignore it.
        /// </summary>
        private readonly bool threeState;
        private readonly bool driveMode;
        private bool applying;

        public event EventHandler DriveModePicked;

        /// <summary>
        /// homeSense true builds the home-sense selector and false the CW/CCW toggle; MakeDrive
        /// builds the drive toggle.
        /// </summary>
        public PolarityButton(bool homeSense)
            : this(homeSense, false)
        {
        }

        public static PolarityButton MakeDrive()
        {
            return new PolarityButton(false, true);
        }

        private PolarityButton(bool homeSense, bool drive)
        {
            threeState = homeSense;
            driveMode = drive;
            Appearance = Appearance.Button;
            FlatStyle = FlatStyle.Flat;
            Font = UiStyle.FaceBold;
            ForeColor = Color.Black;
            TextAlign = ContentAlignment.MiddleCenter;
            UseVisualStyleBackColor = false;
            MinimumSize = new Size(120, 40);
            MaximumSize = new Size(160, 44);
            Size = new Size(140, 42);
            // Each mode wires its own handler and initial state: the drive toggle starts as
            // Stepper, home sense as None, and direction as CW.
            if (driveMode)
            {
                FlatAppearance.CheckedBackColor = ColorServo;
                CheckedChanged += OnDriveChanged;
                SetDriveMode(0);
                return;
            }
            if (threeState)
            {
                FlatAppearance.CheckedBackColor = Color.Yellow;
                MouseUp += OnHomeMouseUp;
                SetHomeMode(2);
                return;
            }
            FlatAppearance.CheckedBackColor = Color.Yellow;
            CheckedChanged += OnDirChanged;
            SetDirMode(0);
        }

        /// <summary>
        /// Home sense is read from the caption as Low 0, High 1 and None 2, while the toggles read
        /// Checked as 1 or 0. Setting home sense to anything other than 1 or 2 gives Low, and any
        /// non-zero value on a toggle means checked.
        /// </summary>
        public int Mode
        {
            get
            {
                if (threeState)
                {
                    if (Text == "High")
                        return 1;
                    if (Text == "None")
                        return 2;
                    return 0;
                }
                return Checked ? 1 : 0;
            }
            set
            {
                if (driveMode)
                {
                    SetDriveMode(value);
                    return;
                }
                if (threeState)
                {
                    SetHomeMode(value);
                    return;
                }
                SetDirMode(value);
            }
        }

        /// <summary>
        /// Runs only for user changes, because SetDriveMode sets applying. It updates the caption
        /// and colour, then raises DriveModePicked.
        /// </summary>
        private void OnDriveChanged(object sender, EventArgs e)
        {
            if (applying)
                return;
            ShowDrive();
            EventHandler handler = DriveModePicked;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void SetDriveMode(int mode)
        {
            applying = true;
            Checked = mode != 0;
            ShowDrive();
            applying = false;
        }

        private void ShowDrive()
        {
            if (Checked)
            {
                Text = "SERVO";
                BackColor = ColorServo;
            }
            else
            {
                Text = "Stepper";
                BackColor = ColorStepper;
            }
        }

        private void OnDirChanged(object sender, EventArgs e)
        {
            if (applying)
                return;
            ShowDir();
        }

        private void SetDirMode(int mode)
        {
            applying = true;
            Checked = mode != 0;
            ShowDir();
            applying = false;
        }

        private void ShowDir()
        {
            if (Checked)
            {
                Text = "CCW";
            }
            else
            {
                Text = "CW";
                BackColor = ColorCw;
            }
        }

        /// <summary>
        /// Each mouse release cycles Low to None, None to High, and High to Low. Checked is forced
        /// false so the button never stays pressed.
        /// </summary>
        private void OnHomeMouseUp(object sender, MouseEventArgs e)
        {
            Checked = false;
            if (Text == "High")
                SetHomeMode(0);
            else if (Text == "Low")
                SetHomeMode(2);
            else
                SetHomeMode(1);
            Invalidate();
        }

        private void SetHomeMode(int mode)
        {
            applying = true;
            Checked = false;
            if (mode == 1)
            {
                Text = "High";
                BackColor = ColorHigh;
            }
            else if (mode == 2)
            {
                Text = "None";
                BackColor = ColorNone;
            }
            else
            {
                Text = "Low";
                BackColor = ColorLow;
            }
            applying = false;
        }
    }

    /// <summary>
    /// Tabs have a fixed 220 by 48 size and are drawn by OnDrawItem instead of the system theme.
    /// </summary>
    internal sealed class PopupTabControl : TabControl
    {
        public PopupTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
            ItemSize = new Size(220, 48);
            Padding = new Point(18, 10);
            Appearance = TabAppearance.Normal;
            Font = UiStyle.FaceBold;
            BackColor = Color.FromArgb(40, 52, 66);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Each tab rectangle shrinks by 2 px per side, leaving a gap between neighbouring
            // tabs. The selected tab gets a raised border and the others an inner raised one, and
            // the text is centred without padding.
            Rectangle bounds = GetTabRect(e.Index);
            bounds.Inflate(-2, -2);
            bool selected = e.Index == SelectedIndex;
            Color fill;
            Color textColor;
            if (selected)
            {
                fill = Color.FromArgb(236, 240, 248);
                textColor = Color.FromArgb(16, 28, 40);
            }
            else
            {
                fill = Color.FromArgb(72, 92, 114);
                textColor = Color.FromArgb(230, 236, 242);
            }
            using (SolidBrush brush = new SolidBrush(fill))
                e.Graphics.FillRectangle(brush, bounds);
            ControlPaint.DrawBorder3D(e.Graphics, bounds, selected ? Border3DStyle.Raised : Border3DStyle.RaisedInner);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, bounds, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
