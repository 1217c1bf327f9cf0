/*
 * One joint's control row: a title, a live angle, minus and plus jog buttons, an optional HOME
 * button, and a trackbar and numeric box that both show the target angle. The trackbar works in
 * integer tenths of a degree and the box in decimal degrees. The syncing flag stops each control
 * from re-triggering the other when code copies a value across. Dragging the bar raises
 * ValueChanging on each scroll and ValueCommitted on mouse release, while editing the box or
 * jogging raises ValueCommitted directly. Setting ValueDeg or calling SetRange moves both controls
 * without raising either event.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RoboSharpControl
{
    internal sealed class JointSlider : Panel
    {
        public event Action ValueCommitted;
        public event Action ValueChanging;
        public event Action HomeClicked;


        private readonly Label nameLabel;
        private readonly Label liveLabel;
        private readonly TrackBar bar;
        private readonly NumericUpDown box;
        private readonly Button minusButton;
        private readonly Button plusButton;
        /// <summary>
        /// True while code is writing bar or box; OnBarScroll and OnBoxChanged return early while
        /// it is set.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Bounds used only for Shift jogs, further narrowed to the box's range. With the defaults
        /// a fast jog stops at 0 even when the box allows negative angles.
        /// </summary>
        public float FastJogLowDeg = 0f;
        public float FastJogHighDeg = 100000f;


        /// <summary>
        /// Read on every jog press to get the step in degrees; when it is null the step is 1.
        /// </summary>
        public Func<float> StepSource;


        public JointSlider(string title, float minDeg, float maxDeg, float startDeg)
            : this(title, minDeg, maxDeg, startDeg, false)
        {
        }

        /// <summary>
        /// showHome adds the HOME button and moves the trackbar from x 274 to 358 to make room.
        /// minDeg and maxDeg become the box limits directly and the bar limits as truncated tenths,
        /// for example -90.5 to 180 gives a bar range of -905 to 1800.
        /// </summary>
        public JointSlider(string title, float minDeg, float maxDeg, float startDeg, bool showHome)
        {
            // Setting Height here raises OnResize before box and bar exist, which is why OnResize
            // checks them for null.
            Height = 96;
            Padding = new Padding(8, 4, 8, 4);

            nameLabel = new Label();
            nameLabel.Text = title;
            nameLabel.AutoSize = false;
            nameLabel.Width = 178;
            nameLabel.Height = 30;
            nameLabel.Location = new Point(8, 6);
            nameLabel.Font = UiStyle.FaceBold;

            liveLabel = new Label();
            liveLabel.Text = "act --.-°";
            liveLabel.AutoSize = false;
            liveLabel.Width = 178;
            liveLabel.Height = 30;
            liveLabel.Location = new Point(8, 38);
            liveLabel.Font = UiStyle.Face;
            liveLabel.ForeColor = System.Drawing.Color.FromArgb(0, 140, 70);

            minusButton = MakeJog("-");
            minusButton.Location = new System.Drawing.Point(190, 28);
            minusButton.Click += delegate { JogBy(-1); };
            plusButton = MakeJog("+");
            plusButton.Location = new System.Drawing.Point(230, 28);
            plusButton.Click += delegate { JogBy(1); };

            int barLeft = 274;
            if (showHome)
            {
                Button homeButton = new Button();
                homeButton.Text = "HOME";
                homeButton.Font = UiStyle.FaceBold;
                homeButton.BackColor = System.Drawing.Color.LimeGreen;
                homeButton.ForeColor = System.Drawing.Color.Black;
                homeButton.FlatStyle = FlatStyle.Flat;
                homeButton.Width = 78;
                homeButton.Height = 36;
                homeButton.Location = new Point(274, 28);
                homeButton.Click += delegate
                {
                    if (HomeClicked != null)
                    {
                        HomeClicked();
                    }
                };
                this.Controls.Add(homeButton);
                barLeft = 358;
            }

            bar = new TrackBar();
            bar.Minimum = (int)(minDeg * 10f);
            bar.Maximum = (int)(maxDeg * 10f);
            bar.TickFrequency = 100;
            bar.TickStyle = TickStyle.None;
            bar.Location = new Point(barLeft, 22);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Width = 160;
            bar.Height = 45;
            bar.Value = Clamp(bar, (int)(startDeg * 10f));
            bar.Scroll += OnBarScroll;
            bar.MouseUp += OnBarMouseUp;

            box = new BigNumericUpDown();
            box.DecimalPlaces = 1;
            box.Minimum = (decimal)minDeg;
            box.Maximum = (decimal)maxDeg;
            box.Increment = 0.5M;
            box.Width = 100;
            box.Location = new Point(520, 28);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Assigned before ValueChanged is hooked, so building the control raises no commit.
            box.Value = (decimal)startDeg;
            box.ValueChanged += OnBoxChanged;

            Controls.Add(nameLabel);
            Controls.Add(liveLabel);
            Controls.Add(minusButton);
            Controls.Add(plusButton);
            Controls.Add(bar);
            Controls.Add(box);
            Dock = DockStyle.Top;
        }


        private float StepOrDefault()
        {
            if (StepSource != null)
            {
                return StepSource();
            }
            return 1f;
        }



        public void SetLiveDeg(float deg)
        {
            liveLabel.Text = string.Format(CultureInfo.InvariantCulture, "act {0:0.0}°", deg);
        }



        /// <summary>
        /// Applies new limits without an out-of-range assignment. Limits are rounded to tenths and
        /// kept at least one tenth apart; for example 5.01 to 5.04 rounds to 50 and 50, so the
        /// maximum becomes 51 (5.1). The first phase only widens the old limits, so the current
        /// value stays legal while it is clamped into the new range and written to both controls.
        /// The final limits are set only after that, narrowing where needed.
        /// </summary>
        public void SetRange(float minDeg, float maxDeg)
        {
            if (maxDeg <= minDeg)
            {
                maxDeg = minDeg + 0.1f;
            }
            int minTenth = (int)Math.Round(minDeg * 10.0);
            int maxTenth = (int)Math.Round(maxDeg * 10.0);
            if (maxTenth <= minTenth)
            {
                maxTenth = minTenth + 1;
            }
            decimal minDec = minTenth / 10M;
            decimal maxDec = maxTenth / 10M;

            // Because syncing suppresses OnBoxChanged, a range change never raises ValueCommitted,
            // even when the value had to move.
            syncing = true;
            if (box.Minimum > minDec)
            {
                box.Minimum = minDec;
            }
            if (box.Maximum < maxDec)
            {
                box.Maximum = maxDec;
            }
            if (bar.Minimum > minTenth)
            {
                bar.Minimum = minTenth;
            }
            if (bar.Maximum < maxTenth)
            {
                bar.Maximum = maxTenth;
            }
            decimal cur = box.Value;
            if (cur < minDec)
            {
                cur = minDec;
            }
            if (cur > maxDec)
            {
                cur = maxDec;
            }
            box.Value = cur;
            bar.Value = Clamp(bar, (int)Math.Round((double)cur * 10.0));

            box.Minimum = minDec;
            box.Maximum = maxDec;
            bar.Minimum = minTenth;
            bar.Maximum = maxTenth;
            bar.Value = Clamp(bar, (int)Math.Round((double)cur * 10.0));
            syncing = false;
        }

        public void SetJogTip(System.Windows.Forms.ToolTip tips, string text)
        {
            if (tips == null || text == null)
            {
                return;
            }
            tips.SetToolTip(minusButton, text);
            tips.SetToolTip(plusButton, text);
        }

        /// <summary>
        /// Moves by the step times direction (+1 or -1). Shift multiplies the step by 10 and clamps
        /// to the fast-jog bounds: with step 1, value 95 and FastJogHighDeg 100, Shift-plus gives
        /// 105, cut to 100. Without Shift only the box-range clamp in ValueDeg applies.
        /// ValueCommitted is raised even when clamping left the value unchanged.
        /// </summary>
        private void JogBy(int direction)
        {
            const float fast = 10.0f;
            float step = StepOrDefault();
            bool shift = (Control.ModifierKeys & Keys.Shift) == Keys.Shift;
            if (shift)
            {
                step = step * fast;
            }
            float next = ValueDeg + step * direction;
            if (shift)
            {
                float lo = FastJogLowDeg;
                if ((float)box.Minimum > lo)
                {
                    lo = (float)box.Minimum;
                }
                float hi = FastJogHighDeg;
                if (hi > (float)box.Maximum)
                {
                    hi = (float)box.Maximum;
                }
                if (next < lo)
                {
                    next = lo;
                }
                if (next > hi)
                {
                    next = hi;
                }
            }
            ValueDeg = next;
            if (ValueCommitted != null)
            {
                ValueCommitted();
            }
        }


        private static Button MakeJog(string text)
        {
            return new Button { Text = text, Font = UiStyle.FaceBold, Width = 36, Height = 36, FlatStyle = FlatStyle.Flat };
        }

        /// <summary>
        /// The box holds the authoritative value. The setter clamps to the box range, then writes
        /// the box and the bar in truncated tenths with syncing set, so neither handler raises an
        /// event.
        /// </summary>
        public float ValueDeg
        {
            get { return (float)box.Value; }
            set
            {
                syncing = true;
                decimal clamped = (decimal)value;
                if (clamped < box.Minimum) clamped = box.Minimum;
                if (clamped > box.Maximum) clamped = box.Maximum;
                box.Value = clamped;
                bar.Value = Clamp(bar, (int)((float)clamped * 10f));
                syncing = false;
            }
        }

        /// <summary>
        /// Pins the box 12 px from the right edge and stretches the bar to stop 8 px short of it;
        /// if that leaves 40 px or less, the bar keeps its old width.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (box == null || bar == null)
            {
                return;
            }
            box.Left = this.Width - box.Width - 12;
            int barW = box.Left - bar.Left - 8;
            if (barW > 40)
            {
                bar.Width = barW;
            }
        }

        /// <summary>
        /// Fires during a drag: copies the bar into the box as degrees (1234 becomes 123.4) and
        /// raises only ValueChanging; the commit waits for OnBarMouseUp.
        /// </summary>
        private void OnBarScroll(object sender, EventArgs e)
        {
            if (syncing)
            {
                return;
            }
            syncing = true;
            box.Value = (decimal)(bar.Value / 10f);
            syncing = false;
            if (ValueChanging != null)
            {
                ValueChanging();
            }
        }

        /// <summary>
        /// Commits on any mouse release over the bar, whether or not the value changed.
        /// </summary>
        private void OnBarMouseUp(object sender, MouseEventArgs e)
        {
            if (ValueCommitted != null)
            {
                ValueCommitted();
            }
        }

        /// <summary>
        /// Edits in the box, typed or through its arrows, update the bar and commit at once.
        /// </summary>
        private void OnBoxChanged(object sender, EventArgs e)
        {
            if (syncing)
            {
                return;
            }
            syncing = true;
            bar.Value = Clamp(bar, (int)((float)box.Value * 10f));
            syncing = false;
            if (ValueCommitted != null)
            {
                ValueCommitted();
            }
        }

        /// <summary>
        /// TrackBar.Value throws when assigned outside Minimum..Maximum, so every write to
        /// bar.Value in this class goes through this clamp.
        /// </summary>
        private static int Clamp(TrackBar barRef, int value)
        {
            if (value < barRef.Minimum)
            {
                return barRef.Minimum;
            }
            if (value > barRef.Maximum)
            {
                return barRef.Maximum;
            }
            return value;
        }
    }
}
