/*
 * Shows and edits the per-axis motion settings held in a shared AxisConfig array, plus the arm
 * lengths in KinConfig.Current, and turns them into M-code lines that carry one word per axis.
 * Data moves one way at a time: LoadFromConfig copies the configs into the boxes, and
 * StoreToConfig copies the boxes back. Each batch builder and the Apply, Save and Flash buttons
 * call StoreToConfig first, so the lines they produce match the grid. The scale, zero and travel
 * boxes are shared by the stepper and servo modes, and each mode keeps its own three values in the
 * config. The loading flag mutes the change handlers while code sets box values. Sending, flashing
 * and reading files are left to subscribers of the public events.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RoboSharpControl
{
    // The SETTINGS tab. Per-axis drive mode, scale, direction, home switches,
    // home offset and travel on the AXIS sheet, speeds on the SPEEDS sheet,
    // arm lengths beside the axis grid, and the file, apply and flash buttons.
    internal sealed class SettingsPage : Panel
    {
        /// <summary>
        /// The caller's array itself, not a copy, so every StoreToConfig writes straight into the
        /// AxisConfig objects the rest of the program holds. Index a here is also index a in every
        /// per-axis control array below.
        /// </summary>
        private readonly AxisConfig[] axes;

        // One NumericUpDown per axis per field.
        private readonly NumericUpDown[] ppuBox, velBox, accBox, ppsBox;
        /// <summary>
        /// Mode 0 on driveBox means stepper and any other mode means servo; every mode test in this
        /// class reads it that way. home1Box and home2Box have no change handlers, so their values
        /// reach the config only through StoreToConfig.
        /// </summary>
        private readonly PolarityButton[] driveBox, dirBox, home1Box, home2Box;

        // Home offset (stepper) or zero pulse (servo), and travel, per axis.
        private readonly NumericUpDown[] hoffBox;
        /// <summary>
        /// With ppuBox, these three boxes show whichever of the stepper or servo value set matches
        /// the row's drive mode.
        /// </summary>
        private readonly NumericUpDown[] travelBox;

        // The row buttons: HOME, G0 H, jog minus and jog plus.
        private readonly Button[] homeRunBtn;
        private readonly Button[] rapidHomeBtn;
        private readonly Button[] jogMinusBtn;
        private readonly Button[] jogPlusBtn;
        private Button applyBtn;
        private Button loadFileBtn;
        private Button saveFileBtn;
        private Button flashBtn;
        private Button dumpBtn;
        private Button goHomeAllBtn;
        private Button goVerticalBtn;
        private ComboBox jogStepBox;
        private Label pulsesHead;
        private Label homeOffHead;
        private Label rotHead;
        /// <summary>
        /// True while code, not the user, is setting box values. The change handlers check it and
        /// return early, so refilling or re-ranging a box does not raise ServoMapChanged or
        /// re-enter OnDriveModeChanged.
        /// </summary>
        private bool loading;

        // Arm lengths in mm.
        private NumericUpDown kinErectBox;
        private NumericUpDown kinShoulderZBox;
        private NumericUpDown kinUpperArmBox;
        private NumericUpDown kinForearmBox;
        private NumericUpDown kinWristBox;

        // Step size from the jog combo, in degrees.
        public float JogStepDeg = 1f;
        /// <summary>
        /// axisHost and speedsHost fill the same parent, and only one of them is visible at a time.
        /// </summary>
        private Panel axisHost, speedsHost, fileBar;
        private TextBox filePathBox;
        private Button axisTabButton, speedsTabButton;

        /// <summary>
        /// Raised by Apply after the grid is stored and the axis file is saved.
        /// </summary>
        public event Action ApplyClicked;
        /// <summary>
        /// Raised after a drive mode switch has been stored and the axis file saved.
        /// </summary>
        public event Action DriveModeChanged;
        /// <summary>
        /// Raised by the flash button after the grid is stored and the axis file saved. The dump
        /// event below is raised with nothing stored.
        /// </summary>
        public event Action SaveToFlashClicked;
        public event Action DumpFlashClicked;

        // The Load Settings from File button.
        public event Action LoadFromFileClicked;

        // The Save Settings to File button, raised after the grid is stored.
        public event Action SaveToFileClicked;

        // HOME on a row. Passes the axis letter.
        public event Action<char> HomeAxisClicked;

        // G0 H on a row. Passes the axis letter.
        public event Action<char> RapidHomeClicked;

        // A scale, zero, travel or direction changed on a servo axis.
        public event Action ServoMapChanged;

        // A jog row button: the axis letter and direction 1 or minus 1.
        public event Action<char, int> JogAxisClicked;

        // GO HOME ALL.
        public event Action GoHomeAllClicked;

        // ERECT.
        public event Action GoVerticalClicked;

        // The path under the file buttons, full path to the settings file.
        public string SettingsFilePath
        {
            // Before Build has made the path box, the getter falls back to the default path from
            // AxisConfig.FilePath().
            get { return filePathBox == null ? AxisConfig.FilePath() : filePathBox.Text; }
            // Ignored until the box exists; null is shown as an empty path.
            set { if (filePathBox != null) { filePathBox.Text = value ?? ""; } }
        }

        /// <summary>
        /// axisList must not be null, and its length fixes the number of grid rows in both sheets.
        /// </summary>
        public SettingsPage(AxisConfig[] axisList)
        {
            axes = axisList;
            ppuBox = new NumericUpDown[axes.Length];
            velBox = new NumericUpDown[axes.Length];
            accBox = new NumericUpDown[axes.Length];
            ppsBox = new NumericUpDown[axes.Length];
            driveBox = new PolarityButton[axes.Length];
            dirBox = new PolarityButton[axes.Length];
            home1Box = new PolarityButton[axes.Length];
            home2Box = new PolarityButton[axes.Length];
            hoffBox = new NumericUpDown[axes.Length];
            travelBox = new NumericUpDown[axes.Length];
            homeRunBtn = new Button[axes.Length];
            rapidHomeBtn = new Button[axes.Length];
            jogMinusBtn = new Button[axes.Length];
            jogPlusBtn = new Button[axes.Length];
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(245, 247, 250);
            // Build must run before LoadFromConfig, which writes into the boxes Build creates.
            Build();
            LoadFromConfig();
        }

        /// <summary>
        /// Copies every AxisConfig and the arm lengths into the controls, clamping each value into
        /// its box's range so an out-of-range config value shows as the nearest limit instead of
        /// throwing. For example, a stored velocity of 5000 shows as 1000 in a box limited to 0.1
        /// to 1000.
        /// </summary>
        public void LoadFromConfig()
        {
            // Set first so any ValueChanged or CheckedChanged handler that fires while the boxes
            // are filled returns early.
            loading = true;
            for (int a = 0; a < axes.Length; a++)
            {
                // Scale, zero and travel are not set here; ShowScaleFields fills them below once
                // the drive mode is known.
                velBox[a].Value = ClampDec((decimal)axes[a].VelocityDegPerSec, velBox[a]);
                accBox[a].Value = ClampDec((decimal)axes[a].AccelDegPerSec2, accBox[a]);
                ppsBox[a].Value = ClampDec((decimal)axes[a].MaxPulsePerSec, ppsBox[a]);
                // The drive mode must be in place before ApplyNudLimits and ShowScaleFields, which
                // both read driveBox to choose the stepper or servo ranges and values.
                driveBox[a].Mode = axes[a].DriveMode;
                dirBox[a].Mode = axes[a].DirInvert;
                home1Box[a].Mode = axes[a].Home1Mode;
                home2Box[a].Mode = axes[a].Home2Mode;
                // The limits are set before the values so that ClampDec in ShowScaleFields clamps
                // against the new mode's range.
                ApplyNudLimits(a);
                ShowScaleFields(a);
            }
            // The arm length boxes have no change handlers, so they are filled after the flag is
            // cleared.
            loading = false;
            // Always true after Build; the check only guards a call made before the boxes exist.
            if (kinErectBox != null)
            {
                kinErectBox.Value =
                    ClampDec((decimal)KinConfig.Current.ErectLengthMm, kinErectBox);
                kinShoulderZBox.Value =
                    ClampDec((decimal)KinConfig.Current.ShoulderZMm, kinShoulderZBox);
                kinUpperArmBox.Value =
                    ClampDec((decimal)KinConfig.Current.UpperArmMm, kinUpperArmBox);
                kinForearmBox.Value =
                    ClampDec((decimal)KinConfig.Current.ForearmMm, kinForearmBox);
                kinWristBox.Value =
                    ClampDec((decimal)KinConfig.Current.WristMm, kinWristBox);
            }
        }
        /// <summary>
        /// Copies every control back into the configs. The axis file is not written here, and
        /// callers that need it saved call AxisConfig.Save themselves. The arm lengths, however,
        /// are saved through KinConfig.Save and pushed into ArmKinematics on every call.
        /// </summary>
        public void StoreToConfig()
        {
            for (int a = 0; a < axes.Length; a++)
            {
                axes[a].VelocityDegPerSec = (float)velBox[a].Value;
                axes[a].AccelDegPerSec2 = (float)accBox[a].Value;
                axes[a].MaxPulsePerSec = (float)ppsBox[a].Value;
                axes[a].DriveMode = driveBox[a].Mode;
                axes[a].DirInvert = dirBox[a].Mode;
                axes[a].Home1Mode = home1Box[a].Mode;
                axes[a].Home2Mode = home2Box[a].Mode;
                // Uses the row's current mode, so only that mode's scale, zero and travel fields
                // change and the other mode's stored values stay as they were.
                WriteScaleFields(a, driveBox[a].Mode);
            }
            if (kinErectBox != null)
            {
                KinConfig.Current.ErectLengthMm = (float)kinErectBox.Value;
                KinConfig.Current.ShoulderZMm = (float)kinShoulderZBox.Value;
                KinConfig.Current.UpperArmMm = (float)kinUpperArmBox.Value;
                KinConfig.Current.ForearmMm = (float)kinForearmBox.Value;
                KinConfig.Current.WristMm = (float)kinWristBox.Value;
                KinConfig.Save();
                // Passes the just-stored lengths on to ArmKinematics so the kinematics use the
                // same values that go into the M665 line.
                ArmKinematics.ApplyLengths(KinConfig.Current.ErectLengthMm,
                    KinConfig.Current.ShoulderZMm,
                    KinConfig.Current.UpperArmMm,
                    KinConfig.Current.ForearmMm,
                    KinConfig.Current.WristMm);
            }
        }

        // Builds the settings batch: one line per parameter with a word for every
        // axis, e.g. M212 X0 Y0 Z0 A0 B0 C0, plus the M665 arm lengths line.
        public string[] BuildMcodes()
        {
            // First the grid goes back into the configs and the axis file is saved,
            // then the batch is built from those same values.
            StoreToConfig();
            AxisConfig.Save(axes);
            // Line order in the batch: drive mode, direction, scale, home switches, the three
            // speed ceilings, a fixed 5 for M233, zero, travel, a fixed 1 for M214, arm lengths,
            // rapid speed and acceleration. With the arm lengths at the box start values of 190,
            // 320, 230, 40 and 780, the M665 line reads M665 Z190 A320 B230 C40 S780, because
            // 0.### drops trailing zeros.
            return new string[]
            {
                WordLine("M212", delegate(AxisConfig a)
                {
                    return a.DriveMode.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M94", delegate(AxisConfig a)
                {
                    return a.DirInvert.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M92", ScaleWord),
                WordLine("M93", delegate(AxisConfig a)
                {
                    return a.Home1Mode.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M98", delegate(AxisConfig a)
                {
                    return a.Home2Mode.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M210", MaxUnitsFromPps),
                WordLine("M205", delegate(AxisConfig a) { return ScaledMax(a, 0.5f); }),
                WordLine("M223", delegate(AxisConfig a) { return ScaledMax(a, 0.1f); }),
                WordLine("M233", delegate(AxisConfig a) { return "5"; }),
                WordLine("M216", ZeroWord),
                WordLine("M91", TravelWord),
                WordLine("M214", delegate(AxisConfig a) { return "1"; }),
                string.Format(CultureInfo.InvariantCulture, "M665 Z{0:0.###} A{1:0.###} B{2:0.###} C{3:0.###} S{4:0.###}", KinConfig.Current.ShoulderZMm, KinConfig.Current.UpperArmMm, KinConfig.Current.ForearmMm, KinConfig.Current.WristMm, KinConfig.Current.ErectLengthMm),
                WordLine("M203", delegate(AxisConfig a)
                {
                    return a.VelocityDegPerSec.ToString("0.###", CultureInfo.InvariantCulture);
                }),
                WordLine("M208", delegate(AxisConfig a)
                {
                    return a.AccelDegPerSec2.ToString("0.###", CultureInfo.InvariantCulture);
                })
            };
        }

        // The M212 drive mode line alone.
        public string DriveModeLine()
        {
            // Stores the grid but does not save the axis file, unlike BuildMcodes and
            // ServoMapLines.
            StoreToConfig();
            return WordLine("M212", delegate(AxisConfig a)
            {
                return a.DriveMode.ToString(CultureInfo.InvariantCulture);
            });
        }

        // The lines a servo mapping change needs: M212, M94, M92, M216 and M91.
        public string[] ServoMapLines()
        {
            // Store and save come first, as in BuildMcodes, so the five lines and the axis file
            // agree.
            StoreToConfig();
            AxisConfig.Save(axes);
            return new string[]
            {
                WordLine("M212", delegate(AxisConfig a)
                {
                    return a.DriveMode.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M94", delegate(AxisConfig a)
                {
                    return a.DirInvert.ToString(CultureInfo.InvariantCulture);
                }),
                WordLine("M92", ScaleWord),
                WordLine("M216", ZeroWord),
                WordLine("M91", TravelWord)
            };
        }

        // Tooltips for the headers, buttons, grid cells and arm-length boxes.
        public void InstallTips(ToolTip tips)
        {
            // Returns at once with no tips set when no ToolTip is given.
            if (tips == null)
            {
                return;
            }
            // The scale, zero and travel texts each describe both modes, because the same header
            // and boxes serve stepper and servo rows.
            const string scaleText =
                "Stepper: step pulses per degree (M92). Servo: microseconds of PWM per degree (M92), typically 10.00. That is 10 µs for each degree.";
            const string zeroText =
                "Stepper: home-switch offset in degrees (M216). Servo: PWM microseconds at 0 degrees (M216), typically 1500. HOME moves a servo to this pulse.";
            const string travelText =
                "Stepper: allowed travel from the home switch, in degrees (M91), default 300. Servo: full horn travel in degrees. The slider is plus and minus half of this. 191 is about ±95.5 degrees.";
            const string dirText =
                "Stepper: CW is normal DIR (M94=0). CCW inverts the DIR pin (M94=1). Servo: CW puts 500 µs at the negative end, the home-off pulse in the middle, and 2500 µs at the positive end. CCW swaps those ends.";
            const string homeText =
                "Stepper: hunt the home switch (G28). Servo: go to 0 degrees, the home-off pulse (typically 1500 µs).";
            const string g0Text =
                "Stepper: rapid to the home-offset angle. Servo: PWM at the negative end, 500 µs when DIR is CW and 2500 µs when DIR is CCW.";
            const string jogMinus =
                "Jog this axis negative by the Jog step. X Y Z A move the joint slider. B and C send a relative G0.";
            const string jogPlus =
                "Jog this axis positive by the Jog step. X Y Z A move the joint slider. B and C send a relative G0.";
            // The three header labels are kept in fields so they can be given tips here.
            TipDeep(tips, pulsesHead, scaleText);
            TipDeep(tips, homeOffHead, zeroText);
            TipDeep(tips, rotHead, travelText);
            TipDeep(tips, applyBtn,
                "Send every axis setting to the 743 RAM and save axis.txt. Servo axes also move to the current slider angle.");
            TipDeep(tips, loadFileBtn,
                "Load axis settings from the file named in the path box.");
            TipDeep(tips, saveFileBtn,
                "Save the settings grid to the file named in the path box.");
            TipDeep(tips, flashBtn,
                "Write these settings into 743 flash (M762) so they load at power-up. Asks before it writes.");
            TipDeep(tips, dumpBtn,
                "Read the saved soap back from the 743 (M761) and print it in the log.");
            TipDeep(tips, filePathBox,
                "Settings file used by Load and Save. The usual file is axis.txt under AppData\\RoboSharpControl.");
            TipDeep(tips, axisTabButton,
                "Axis grid: mode, scale, direction, homes, jog, and arm lengths.");
            TipDeep(tips, speedsTabButton,
                "Per-axis rapid speed, step-pulse ceiling, and acceleration.");
            TipDeep(tips, jogStepBox,
                "Degrees added or subtracted by the − and + buttons. Choices are 0.1, 1, 10, and 45.");
            TipDeep(tips, goHomeAllBtn,
                "Stepper axes rapid to their home-offset angle. Servo axes go to 0 degrees, the home-off pulse.");
            TipDeep(tips, goVerticalBtn,
                "Move every axis to the erect pose at 40 deg/s. Shoulder Y goes to 90 degrees. The other axes go to 0.");
            TipDeep(tips, kinWristBox,
                "Wrist length in mm (M665 C). Stored with the arm lengths. It is not a joint angle.");
            TipDeep(tips, kinForearmBox,
                "Forearm length in mm, elbow center to wrist (M665 B).");
            TipDeep(tips, kinUpperArmBox,
                "Upper arm in mm, shoulder center to elbow center (M665 A).");
            TipDeep(tips, kinShoulderZBox,
                "Shoulder pivot height in mm (M665 Z). World Z is 0 at the shoulder.");
            TipDeep(tips, kinErectBox,
                "Straight-up arm length in mm (M665 S). The ERECT button uses joint angles, not this length.");
            // The per-row controls get the same texts on every axis, so one string serves the
            // whole column.
            for (int a = 0; a < axes.Length; a++)
            {
                TipDeep(tips, ppuBox[a], scaleText);
                TipDeep(tips, hoffBox[a], zeroText);
                TipDeep(tips, travelBox[a], travelText);
                TipDeep(tips, driveBox[a],
                    "Stepper drives STEP and DIR. SERVO puts 50 Hz PWM on the DIR pin, 500 to 2500 µs. Sends M212. A servo then moves to the slider angle.");
                TipDeep(tips, dirBox[a], dirText);
                TipDeep(tips, home1Box[a],
                    "Coarse home switch (M93). Low = active low, High = active high, None = ignore the switch.");
                TipDeep(tips, home2Box[a],
                    "Fine home switch (M98). Low, High, or None, same choices as Home1.");
                TipDeep(tips, jogMinusBtn[a], jogMinus);
                TipDeep(tips, jogPlusBtn[a], jogPlus);
                TipDeep(tips, homeRunBtn[a], homeText);
                TipDeep(tips, rapidHomeBtn[a], g0Text);
                TipDeep(tips, velBox[a],
                    "Rapid speed for this axis in degrees per second (M203). G0 H uses it when it is at least 1.");
                TipDeep(tips, ppsBox[a],
                    "Step-pulse ceiling. Apply sends max speed M210, home speed M205 at half, and fine re-home M223 at one tenth, using the stepper pulses per degree.");
                TipDeep(tips, accBox[a],
                    "Axis acceleration in degrees per second squared (M208), from 100 to 1000. Jog acceleration is half of this.");
            }
        }

        // Sets the tip on the control and on all its children, now and again
        // when the control gets its handle.
        private static void TipDeep(ToolTip tips, Control control, string text)
        {
            // Any null argument makes the call do nothing.
            if (tips == null || control == null || text == null)
            {
                return;
            }
            tips.SetToolTip(control, text);
            // Subscribes a handler on each call, so child controls made when the handle is created
            // also get the tip.
            control.HandleCreated += delegate { TipChildren(tips, control, text); };
            // Also applied at once for children that already exist.
            TipChildren(tips, control, text);
        }

        private static void TipChildren(ToolTip tips, Control control, string text)
        {
            // Recurses through every level of nested controls and gives each one the same text as
            // the parent.
            for (int c = 0; c < control.Controls.Count; c++)
            {
                Control inner = control.Controls[c];
                tips.SetToolTip(inner, text);
                TipChildren(tips, inner, text);
            }
        }

        // A drive mode was picked: the old mode's scale fields are kept, the
        // new mode's limits and values are shown, the configs are saved and
        // the change is reported.
        private void OnDriveModeChanged(object sender, EventArgs e)
        {
            // Ignores mode pushes made while the grid is being loaded or re-ranged.
            if (loading)
            {
                return;
            }
            // The drive buttons carry no Tag, so the row is found by matching the sender against
            // driveBox.
            int a = DriveIndex(sender);
            if (a < 0)
            {
                return;
            }
            // axes[a].DriveMode still holds the mode from before the switch, because nothing has
            // stored the grid since the button changed.
            int oldMode = axes[a].DriveMode;
            // Saves what the boxes show into the old mode's fields before they are overwritten.
            // For example, a stepper row at 100 pulses/deg keeps PulsesPerUnit = 100, and the box
            // then shows the servo ServoUsPerDeg value.
            WriteScaleFields(a, oldMode);
            // The new mode is written into the config before the boxes are refilled, because
            // ShowScaleFields reads the mode from driveBox and StoreToConfig then writes the new
            // mode's fields.
            axes[a].DriveMode = driveBox[a].Mode;
            // Re-ranging and refilling change box values; the flag stops OnServoScaleChanged from
            // raising ServoMapChanged during the switch.
            loading = true;
            ApplyNudLimits(a);
            ShowScaleFields(a);
            loading = false;
            // Writes the new mode's shown values, after any clamping by the new limits, into the
            // config before the file is saved.
            StoreToConfig();
            AxisConfig.Save(axes);
            if (DriveModeChanged != null)
            {
                DriveModeChanged();
            }
        }

        // A scale, zero or travel box changed: reported only for a servo axis.
        private void OnServoScaleChanged(object sender, EventArgs e)
        {
            if (loading)
            {
                return;
            }
            // Only the scale, zero and travel boxes use this handler, and each carries its int row
            // index in Tag.
            NumericUpDown nud = sender as NumericUpDown;
            if (nud == null)
            {
                return;
            }
            int a = (int)nud.Tag;
            // Stepper rows raise nothing here; their values go out only when a batch is built.
            if (driveBox[a].Mode == 0)
            {
                return;
            }
            if (ServoMapChanged != null)
            {
                ServoMapChanged();
            }
        }

        /// <summary>
        /// Raised for a direction toggle on a servo row only; the row index comes from the int Tag
        /// set in Build.
        /// </summary>
        private void OnServoDirChanged(object sender, EventArgs e)
        {
            if (loading)
            {
                return;
            }
            PolarityButton btn = sender as PolarityButton;
            if (btn == null)
            {
                return;
            }
            int a = (int)btn.Tag;
            if (driveBox[a].Mode == 0)
            {
                return;
            }
            if (ServoMapChanged != null)
            {
                ServoMapChanged();
            }
        }

        /// <summary>
        /// Returns the row of the drive button that raised the event, or -1 when the sender is not
        /// one of them.
        /// </summary>
        private int DriveIndex(object sender)
        {
            for (int a = 0; a < driveBox.Length; a++)
            {
                if (object.ReferenceEquals(driveBox[a], sender))
                {
                    return a;
                }
            }
            return -1;
        }

        // Each mode keeps its own scale, zero and travel values in the config,
        // so toggling between modes loses nothing.
        private void WriteScaleFields(int axisIndex, int mode)
        {
            // Mode 0 writes the stepper fields and any other mode writes the servo fields.
            if (mode != 0)
            {
                axes[axisIndex].ServoUsPerDeg = (float)ppuBox[axisIndex].Value;
                axes[axisIndex].ServoZeroUs = (float)hoffBox[axisIndex].Value;
                axes[axisIndex].ServoTravelDeg = (float)travelBox[axisIndex].Value;
            }
            else
            {
                axes[axisIndex].PulsesPerUnit = (float)ppuBox[axisIndex].Value;
                axes[axisIndex].HomeOffsetDeg = (float)hoffBox[axisIndex].Value;
                axes[axisIndex].TravelDeg = (float)travelBox[axisIndex].Value;
            }
        }

        /// <summary>
        /// Fills the three boxes from the config fields for the row's current mode, clamped into
        /// the box limits that ApplyNudLimits set for that mode.
        /// </summary>
        private void ShowScaleFields(int axisIndex)
        {
            if (driveBox[axisIndex].Mode != 0)
            {
                ppuBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].ServoUsPerDeg, ppuBox[axisIndex]);
                hoffBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].ServoZeroUs, hoffBox[axisIndex]);
                travelBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].ServoTravelDeg, travelBox[axisIndex]);
            }
            else
            {
                ppuBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].PulsesPerUnit, ppuBox[axisIndex]);
                hoffBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].HomeOffsetDeg, hoffBox[axisIndex]);
                travelBox[axisIndex].Value =
                    ClampDec((decimal)axes[axisIndex].TravelDeg, travelBox[axisIndex]);
            }
        }

        // Stepper: 0.1 to 100000 pulses/deg, home offset -180 to 180 deg.
        // Servo: 0.01 to 100 µs/deg, zero pulse 500 to 2500 µs.
        // Travel is 1 to 720 deg in both modes.
        private void ApplyNudLimits(int axisIndex)
        {
            // Must run before ShowScaleFields when the mode changes, so the new values fit the box
            // ranges.
            if (driveBox[axisIndex].Mode != 0)
            {
                SetNudRange(ppuBox[axisIndex], 2, 0.01m, 100m, 0.1m);
                SetNudRange(hoffBox[axisIndex], 0, 500m, 2500m, 10m);
                SetNudRange(travelBox[axisIndex], 1, 1m, 720m, 1m);
            }
            else
            {
                SetNudRange(ppuBox[axisIndex], 1, 0.1m, 100000m, 1m);
                SetNudRange(hoffBox[axisIndex], 1, -180m, 180m, 1m);
                SetNudRange(travelBox[axisIndex], 1, 1m, 720m, 1m);
            }
        }

        // Widens the limits first, clamps the value into the new range, then
        // sets the new limits, so no assignment falls outside the box's range.
        private static void SetNudRange(NumericUpDown box, int decimals,
            decimal min, decimal max, decimal increment)
        {
            // Widening first matters because NumericUpDown throws when Value is set outside its
            // range. Tracing a zero box at 0 switching from stepper (-180 to 180) to servo (500 to
            // 2500): the maximum widens to 2500, v clamps up to 500, Value becomes 500 inside -180
            // to 2500, and then the minimum rises to 500.
            if (min < box.Minimum)
            {
                box.Minimum = min;
            }
            if (max > box.Maximum)
            {
                box.Maximum = max;
            }
            decimal v = box.Value;
            if (v < min)
            {
                v = min;
            }
            if (v > max)
            {
                v = max;
            }
            // The decimal places are set before the value so that the clamped value is shown at
            // the new precision.
            box.DecimalPlaces = decimals;
            box.Value = v;
            box.Minimum = min;
            box.Maximum = max;
            box.Increment = increment;
        }

        // The scale, zero and travel words for the M92, M216 and M91 lines:
        // the servo values in servo mode, the stepper values otherwise.
        private static string ScaleWord(AxisConfig axis)
        {
            // Example: a servo row with ServoUsPerDeg 10 gives the word 10, and a stepper row with
            // PulsesPerUnit 88.8889 gives 88.889.
            return ((axis.DriveMode != 0)
                ? axis.ServoUsPerDeg : axis.PulsesPerUnit)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The zero word is the PWM pulse at 0 degrees for servo rows and the home-switch offset in
        /// degrees for stepper rows.
        /// </summary>
        private static string ZeroWord(AxisConfig axis)
        {
            return ((axis.DriveMode != 0)
                ? axis.ServoZeroUs : axis.HomeOffsetDeg)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks ServoTravelDeg or TravelDeg by drive mode, in the same way as the two words above.
        /// </summary>
        private static string TravelWord(AxisConfig axis)
        {
            return ((axis.DriveMode != 0)
                ? axis.ServoTravelDeg : axis.TravelDeg)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        // M210: the full speed ceiling in degrees per second.
        private static string MaxUnitsFromPps(AxisConfig a)
        {
            // A fraction of 1 gives the full ceiling for M210.
            return ScaledMax(a, 1f);
        }

        // Max step pulses per second ÷ stepper pulses per degree → deg/s ceiling,
        // times the fraction (1 for M210, 0.5 for M205, 0.1 for M223).
        private static string ScaledMax(AxisConfig a, float fraction)
        {
            // Uses the stepper PulsesPerUnit even on a servo row. The floor of 0.1 keeps a zero or
            // negative scale from dividing by zero or giving a negative speed.
            float ppu = a.PulsesPerUnit;
            if (ppu < 0.1f)
            {
                ppu = 0.1f;
            }
            // Example: 20000 pulses/s at 100 pulses/deg is 200 deg/s, so M210 is 200, M205 at 0.5
            // is 100 and M223 at 0.1 is 20.
            return (a.MaxPulsePerSec / ppu * fraction)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The per-axis value formatter that WordLine calls once for each axis.
        /// </summary>
        private delegate string AxisWord(AxisConfig a);

        /// <summary>
        /// Joins the code with one word per axis in array order, each word being the axis letter
        /// followed by its value. With axes X and Y in modes 0 and 1, M212 gives M212 X0 Y1.
        /// </summary>
        private string WordLine(string code, AxisWord word)
        {
            string line = code;
            for (int a = 0; a < axes.Length; a++)
            {
                line += " ";
                line += axes[a].Letter;
                line += word(axes[a]);
            }
            return line;
        }

        private void Build()
        {
            // File bar: action buttons, with the settings file path below them.
            fileBar = new Panel();
            // The file bar fills row 0 of the root table, which is 148 px high.
            fileBar.Dock = DockStyle.Fill;
            fileBar.BackColor = Color.FromArgb(32, 44, 58);
            // The path box is added after this panel and docks to the bottom first, so the buttons
            // fill the space that is left above it.
            FlowLayoutPanel fileActions = new FlowLayoutPanel();
            fileActions.Dock = DockStyle.Fill;
            fileActions.Padding = new Padding(8, 6, 8, 6);
            // With wrapping and scrolling on, a narrow window moves the buttons to further lines
            // rather than cutting them off.
            fileActions.WrapContents = true;
            fileActions.AutoScroll = true;
            // Raises the event only; nothing is stored or read here.
            loadFileBtn = MakeAction("Load Settings from File",
                Color.FromArgb(70, 110, 160));
            loadFileBtn.Click += delegate
            {
                if (LoadFromFileClicked != null)
                {
                    LoadFromFileClicked();
                }
            };
            saveFileBtn = MakeAction("Save Settings to File",
                Color.FromArgb(70, 110, 160));
            saveFileBtn.Click += delegate
            {
                // Stores the grid, which also saves the arm lengths, but does not save the axis
                // file. The subscriber is left to write the file at SettingsFilePath.
                StoreToConfig();
                if (SaveToFileClicked != null)
                {
                    SaveToFileClicked();
                }
            };
            applyBtn = MakeAction("Apply to 743", Color.FromArgb(50, 130, 90));
            applyBtn.Click += delegate
            {
                // Stores and saves before the event, so a subscriber that calls BuildMcodes or
                // reads the configs sees the grid as shown.
                StoreToConfig();
                AxisConfig.Save(axes);
                if (ApplyClicked != null)
                {
                    ApplyClicked();
                }
            };
            flashBtn = MakeAction("Flash Motion Settings", Color.FromArgb(180, 110, 40));
            flashBtn.Click += delegate
            {
                // Flashing uses the same store-and-save-first order as Apply.
                StoreToConfig();
                AxisConfig.Save(axes);
                if (SaveToFlashClicked != null)
                {
                    SaveToFlashClicked();
                }
            };
            dumpBtn = MakeAction("Flash>>Log", Color.FromArgb(90, 90, 160));
            // Set after MakeAction to shrink this button from the default width of 232.
            dumpBtn.Width = 140;
            dumpBtn.Click += delegate
            {
                if (DumpFlashClicked != null)
                {
                    DumpFlashClicked();
                }
            };
            // Apply is added first, so it is the first button in the flow, ahead of the file
            // buttons.
            fileActions.AutoSize = false;
            fileActions.Controls.Add(applyBtn);
            fileActions.Controls.Add(loadFileBtn);
            fileActions.Controls.Add(saveFileBtn);
            fileActions.Controls.Add(flashBtn);
            fileActions.Controls.Add(dumpBtn);

            filePathBox = new TextBox();
            filePathBox.Font = UiStyle.Face;
            filePathBox.Dock = DockStyle.Bottom;
            filePathBox.Height = 36;
            filePathBox.Margin = new Padding(8, 4, 12, 8);
            // Starts at the default settings path. SettingsFilePath can later replace it.
            filePathBox.Text = AxisConfig.FilePath();
            fileBar.Controls.Add(fileActions);
            fileBar.Controls.Add(filePathBox);

            // Jog step, GO HOME ALL, ERECT and the hint line.
            Panel top = new Panel();
            // Despite its name, this panel sits in the last row of the root table, below the
            // sheets.
            top.Dock = DockStyle.Fill;
            top.Height = 88;
            top.Padding = new Padding(12, 8, 12, 8);
            Label hint = new Label();
            hint.Text =
                "MODE: Stepper=STEP+DIR, SERVO=PWM.  DIR: CW/CCW.  Home: Low/High/None.";
            hint.Font = UiStyle.Face;
            hint.AutoSize = false;
            // Fixed size, so the hint wraps inside 700 by 64 px instead of growing.
            hint.Size = new Size(700, 64);

            Label jogLabel = new Label();
            jogLabel.Text = "Jog";
            jogLabel.Font = UiStyle.Face;
            jogLabel.AutoSize = true;
            jogLabel.Location = new Point(430, 18);

            jogStepBox = new ComboBox();
            jogStepBox.DropDownStyle = ComboBoxStyle.DropDownList;
            jogStepBox.Font = UiStyle.Face;
            jogStepBox.Items.Add("0.1");
            jogStepBox.Items.Add("1");
            jogStepBox.Items.Add("10");
            jogStepBox.Items.Add("45");
            // Index 1 is 1 degree, which matches the initial JogStepDeg of 1, so no handler call
            // is needed before the first selection change.
            jogStepBox.SelectedIndex = 1; // 1 deg
            jogStepBox.Width = 80;
            jogStepBox.Location = new Point(470, 12);
            // Maps the list index to degrees: 0 gives 0.1, 2 gives 10, 3 gives 45, and any other
            // index, including 1, gives 1.
            jogStepBox.SelectedIndexChanged += delegate
            {
                if (jogStepBox.SelectedIndex == 0)
                {
                    JogStepDeg = 0.1f;
                }
                else if (jogStepBox.SelectedIndex == 2)
                {
                    JogStepDeg = 10f;
                }
                else if (jogStepBox.SelectedIndex == 3)
                {
                    JogStepDeg = 45f;
                }
                else
                {
                    JogStepDeg = 1f;
                }
            };

            goHomeAllBtn = new Button();
            goHomeAllBtn.Text = "GO HOME ALL";
            goHomeAllBtn.Font = UiStyle.FaceBold;
            goHomeAllBtn.BackColor = Color.FromArgb(173, 216, 230);
            goHomeAllBtn.ForeColor = Color.Black;
            goHomeAllBtn.FlatStyle = FlatStyle.Flat;
            goHomeAllBtn.Size = new Size(170, 40);
            goHomeAllBtn.Location = new Point(560, 8);
            goHomeAllBtn.Click += delegate
            {
                if (GoHomeAllClicked != null)
                {
                    GoHomeAllClicked();
                }
            };

            goVerticalBtn = new Button();
            goVerticalBtn.Text = "ERECT";
            goVerticalBtn.Font = UiStyle.FaceBold;
            goVerticalBtn.BackColor = Color.FromArgb(180, 220, 140);
            goVerticalBtn.ForeColor = Color.Black;
            goVerticalBtn.FlatStyle = FlatStyle.Flat;
            goVerticalBtn.Size = new Size(110, 40);
            goVerticalBtn.Location = new Point(740, 8);
            goVerticalBtn.Click += delegate
            {
                if (GoVerticalClicked != null)
                {
                    GoVerticalClicked();
                }
            };
            // Placed to the right of ERECT, which ends at x = 850.
            hint.Location = new Point(860, 12);

            top.Controls.Add(jogLabel);
            top.Controls.Add(jogStepBox);
            top.Controls.Add(goHomeAllBtn);
            top.Controls.Add(goVerticalBtn);
            top.Controls.Add(hint);

            // The AXIS and SPEEDS switch buttons, in root row 1.
            Panel subTabRow = new Panel();
            subTabRow.Dock = DockStyle.Fill;
            subTabRow.Height = 52;
            subTabRow.BackColor = Color.FromArgb(40, 52, 66);
            axisTabButton = MakeSubTab("AXIS", 8, true);
            speedsTabButton = MakeSubTab("SPEEDS", 168, false);
            // The switch buttons only toggle which sheet is visible; no values are stored or
            // reloaded.
            axisTabButton.Click += delegate { ShowAxisSheet(); };
            speedsTabButton.Click += delegate { ShowSpeedsSheet(); };
            subTabRow.Controls.Add(axisTabButton);
            subTabRow.Controls.Add(speedsTabButton);

            axisHost = new Panel();
            axisHost.Dock = DockStyle.Fill;
            speedsHost = new Panel();
            speedsHost.Dock = DockStyle.Fill;
            // Hidden at first; the AXIS sheet is shown when Build ends.
            speedsHost.Visible = false;
            // Creates the velocity, acceleration and pulse-rate boxes, so it must run before
            // LoadFromConfig reads them.
            BuildSpeedsGrid(speedsHost);

            // The grid. One control per cell, no inner tables, no gaps.
            TableLayoutPanel g = new TableLayoutPanel();
            g.Dock = DockStyle.Fill;
            // 12 columns: Axis, Mode, Scale, Dir, Home1, Home2, -, +, HOME,
            // G0 H, home offset (or servo zero pulse) and travel.
            g.ColumnCount = 12;
            // A header row, one row per axis, and a last row at 100 percent that takes up the
            // leftover height so the axis rows keep their fixed 52 px.
            g.RowCount = axes.Length + 2;
            g.Padding = new Padding(12, 8, 12, 8);
            g.AutoScroll = true;
            // FixedSize makes the table throw rather than grow if a control is added past the
            // declared rows and columns.
            g.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            for (int a = 0; a < axes.Length; a++)
            {
                g.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            }
            g.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            g.Controls.Add(Head("Axis"), 0, 0);
            g.Controls.Add(Head("MODE"), 1, 0);
            // The header labels that get tips are kept in fields; the others are created inline.
            pulsesHead = Head("Pulses/deg");
            g.Controls.Add(pulsesHead, 2, 0);
            g.Controls.Add(Head("DIR"), 3, 0);
            g.Controls.Add(Head("Home1"), 4, 0);
            g.Controls.Add(Head("Home2"), 5, 0);
            g.Controls.Add(Head("-"), 6, 0);  // - jog button
            g.Controls.Add(Head("+"), 7, 0);  // + jog button
            g.Controls.Add(Head("HOME"), 8, 0);   // G28
            g.Controls.Add(Head("G0 H"), 9, 0);    // rapid to home-offset
            homeOffHead = Head("Home off deg");
            rotHead = Head("Rot deg");
            g.Controls.Add(homeOffHead, 10, 0);   // home offset, or servo zero pulse
            g.Controls.Add(rotHead, 11, 0);   // travel
            for (int a = 0; a < axes.Length; a++)
            {
                int row = a + 1;
                Label name = new Label();
                name.Text = axes[a].Title;
                name.Font = UiStyle.FaceBold;
                name.TextAlign = ContentAlignment.MiddleLeft;
                name.Dock = DockStyle.Fill;
                name.AutoSize = false;

                // The initial limits are the stepper ones; ApplyNudLimits replaces them on load
                // for servo rows.
                NumericUpDown ppu = new BigNumericUpDown();
                ppu.DecimalPlaces = 1;
                ppu.Minimum = 0.1m;
                ppu.Maximum = 100000m;
                ppu.Increment = 1m;
                ppu.Dock = DockStyle.Left;
                ppu.Width = 160;
                ppu.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                ppu.Margin = new Padding(4, 8, 4, 8);
                ppu.Tag = a;
                // The scale, zero and travel boxes share one handler, which finds the row through
                // the int Tag.
                ppu.ValueChanged += OnServoScaleChanged;
                ppuBox[a] = ppu;

                PolarityButton drive = PolarityButton.MakeDrive();
                drive.Margin = new Padding(4, 8, 4, 8);
                // The drive button gets no Tag; OnDriveModeChanged finds its row with DriveIndex.
                drive.DriveModePicked += OnDriveModeChanged;
                driveBox[a] = drive;

                PolarityButton dir = new PolarityButton(false);
                dir.Margin = new Padding(4, 8, 4, 8);
                dir.Tag = a;
                // CheckedChanged goes to OnServoDirChanged, which acts only on servo rows.
                dir.CheckedChanged += OnServoDirChanged;
                dirBox[a] = dir;

                PolarityButton h1 = new PolarityButton(true);
                h1.Margin = new Padding(4, 8, 4, 8);
                home1Box[a] = h1;

                PolarityButton h2 = new PolarityButton(true);
                h2.Margin = new Padding(4, 8, 4, 8);
                home2Box[a] = h2;

                // The letter is captured by the jog closures and stored as a char Tag on the HOME
                // and G0 H buttons.
                char letter = axes[a].Letter;

                Button jogMinus = JogButton("-", letter, -1);
                Button jogPlus = JogButton("+", letter, 1);
                jogMinusBtn[a] = jogMinus;
                jogPlusBtn[a] = jogPlus;

                Button homeRun = new Button();
                homeRun.Text = "HOME";
                homeRun.Font = UiStyle.FaceBold;
                homeRun.BackColor = Color.LimeGreen;
                homeRun.ForeColor = Color.Black;
                homeRun.FlatStyle = FlatStyle.Flat;
                homeRun.Dock = DockStyle.Top;
                homeRun.Height = 36;
                homeRun.Margin = new Padding(2, 6, 2, 6);
                // OnHomeAxisClick casts this Tag back to char, so it must stay a char.
                homeRun.Tag = letter;
                homeRun.Click += OnHomeAxisClick;
                homeRunBtn[a] = homeRun;

                Button rapidHome = new Button();
                rapidHome.Text = "G0 H";
                rapidHome.Font = UiStyle.FaceBold;
                rapidHome.BackColor = Color.FromArgb(173, 216, 230);
                rapidHome.ForeColor = Color.Black;
                rapidHome.FlatStyle = FlatStyle.Flat;
                rapidHome.Dock = DockStyle.Top;
                rapidHome.Height = 36;
                rapidHome.Margin = new Padding(2, 6, 2, 6);
                rapidHome.Tag = letter;
                rapidHome.Click += OnRapidHomeClick;
                rapidHomeBtn[a] = rapidHome;

                // Starts with the stepper offset range of -180 to 180; a servo row is re-ranged to
                // 500 to 2500 microseconds on load.
                NumericUpDown hoff = new BigNumericUpDown();
                hoff.DecimalPlaces = 1;
                hoff.Minimum = -180m;
                hoff.Maximum = 180m;
                hoff.Increment = 1m;
                hoff.Dock = DockStyle.Top;
                hoff.Height = 32;
                hoff.Margin = new Padding(4, 8, 4, 8);
                hoff.Tag = a;
                hoff.ValueChanged += OnServoScaleChanged;
                hoffBox[a] = hoff;

                NumericUpDown rotation = new BigNumericUpDown();
                rotation.DecimalPlaces = 1;
                rotation.Minimum = 1m;
                rotation.Maximum = 720m;
                rotation.Increment = 1m;
                rotation.Dock = DockStyle.Top;
                rotation.Height = 32;
                rotation.Margin = new Padding(4, 8, 4, 8);
                rotation.Tag = a;
                rotation.ValueChanged += OnServoScaleChanged;
                travelBox[a] = rotation;

                // The column indexes here must match the 12 column styles and the headers above.
                g.Controls.Add(name, 0, row);
                g.Controls.Add(drive, 1, row);
                g.Controls.Add(ppu, 2, row);
                g.Controls.Add(dir, 3, row);
                g.Controls.Add(h1, 4, row);
                g.Controls.Add(h2, 5, row);
                g.Controls.Add(jogMinus, 6, row);
                g.Controls.Add(jogPlus, 7, row);
                g.Controls.Add(homeRun, 8, row);
                g.Controls.Add(rapidHome, 9, row);
                g.Controls.Add(hoff, 10, row);
                g.Controls.Add(rotation, 11, row);
            }

            // Arm lengths (mm) on the right of the axis grid.
            Panel kinPane = new Panel();
            // Added to axisHost after the grid, so it docks to the right first and the grid fills
            // what is left.
            kinPane.Dock = DockStyle.Right;
            kinPane.Width = 320;
            kinPane.Padding = new Padding(8, 8, 12, 8);
            kinPane.BackColor = Color.FromArgb(236, 240, 248);
            Label kinTitle = new Label();
            kinTitle.Text = "Arm lengths mm";
            kinTitle.Font = UiStyle.FaceBold;
            kinTitle.Dock = DockStyle.Top;
            kinTitle.Height = 36;
            // The start values are replaced by KinConfig.Current when LoadFromConfig runs after
            // Build.
            kinWristBox = KinNud(40m);
            kinForearmBox = KinNud(230m);
            kinUpperArmBox = KinNud(320m);
            kinShoulderZBox = KinNud(190m);
            kinErectBox = KinNud(780m);
            // Top-docked panels added later are docked first, so the title is at the top and the
            // boxes appear in reverse order below it, from Length at erect down to Wrist.
            kinPane.Controls.Add(WrapKin(
                "Wrist", kinWristBox));
            kinPane.Controls.Add(WrapKin(
                "Forearm", kinForearmBox));
            kinPane.Controls.Add(WrapKin(
                "Shoulder COR to elbow COR", kinUpperArmBox));
            kinPane.Controls.Add(WrapKin(
                "Shoulder COR on Z", kinShoulderZBox));
            kinPane.Controls.Add(WrapKin(
                "Length at erect", kinErectBox));
            kinPane.Controls.Add(kinTitle);

            axisHost.Controls.Add(g);
            axisHost.Controls.Add(kinPane);
            // Both sheets sit in this one fill panel; ShowAxisSheet and ShowSpeedsSheet choose
            // which is visible.
            Panel tabHost = new Panel();
            tabHost.Dock = DockStyle.Fill;
            tabHost.Controls.Add(axisHost);
            tabHost.Controls.Add(speedsHost);

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 1;
            root.RowCount = 4;
            // Root rows from top to bottom: file bar 148 px, sub-tab row 52 px, the sheets taking
            // the remaining height, and the jog and home row 88 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 148f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
            root.Controls.Add(fileBar, 0, 0);
            root.Controls.Add(subTabRow, 0, 1);
            root.Controls.Add(tabHost, 0, 2);
            root.Controls.Add(top, 0, 3);
            Controls.Add(root);
            // Starts on the AXIS sheet with the AXIS button styled as selected.
            ShowAxisSheet();
        }

        // A wide action button for the file bar.
        private static Button MakeAction(string text, Color back)
        {
            // Every file bar button gets the same size, font and flat style; only the text and
            // background color differ.
            return new Button
            {
                Text = text,
                Font = UiStyle.FaceBold,
                Width = 232,
                Height = 40,
                Margin = new Padding(4, 2, 4, 2),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = Color.White
            };
        }

        /// <summary>
        /// The SPEEDS sheet: one row per axis with rapid velocity, pulse-rate ceiling and
        /// acceleration boxes, filled by LoadFromConfig.
        /// </summary>
        private void BuildSpeedsGrid(Panel host)
        {
            TableLayoutPanel g = new TableLayoutPanel();
            g.Dock = DockStyle.Fill;
            g.ColumnCount = 4;
            // The header plus one 68 px row per axis; no filler row is added here.
            g.RowCount = axes.Length + 1;
            g.Padding = new Padding(12, 8, 12, 8);
            g.AutoScroll = true;
            g.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240f));
            g.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            g.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            for (int a = 0; a < axes.Length; a++)
            {
                g.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
            }
            g.Controls.Add(Head("Axis"), 0, 0);
            g.Controls.Add(Head("Velocity deg/s"), 1, 0);
            g.Controls.Add(Head("Max vel pulses/s"), 2, 0);
            g.Controls.Add(Head("Accel deg/s^2"), 3, 0);
            // Columns in order: name, velocity, max pulses per second, acceleration. The pulse box
            // is added before the acceleration box to match that order.
            for (int a = 0; a < axes.Length; a++)
            {
                int row = a + 1;
                Label name = new Label();
                name.Text = axes[a].Title;
                name.Font = UiStyle.FaceBold;
                name.TextAlign = ContentAlignment.MiddleLeft;
                name.Dock = DockStyle.Fill;
                name.AutoSize = false;

                NumericUpDown vel = new BigNumericUpDown();
                vel.DecimalPlaces = 1;
                vel.Minimum = 0.1m;
                vel.Maximum = 1000m;
                vel.Increment = 1m;
                vel.Dock = DockStyle.Left;
                vel.Width = 180;
                vel.Margin = new Padding(4, 8, 4, 8);
                // The velocity range of 0.1 to 1000 deg/s limits the M203 words, since BuildMcodes
                // reads the values after StoreToConfig.
                velBox[a] = vel;

                NumericUpDown acc = new BigNumericUpDown();
                acc.DecimalPlaces = 0;
                acc.Minimum = 100m;
                acc.Maximum = 1000m;
                acc.Increment = 10m;
                acc.Dock = DockStyle.Left;
                acc.Width = 180;
                acc.Margin = new Padding(4, 8, 4, 8);
                accBox[a] = acc;

                // The 1 to 200000 range sets the ceiling that ScaledMax divides by the stepper
                // scale.
                NumericUpDown pps = new BigNumericUpDown();
                pps.DecimalPlaces = 0;
                pps.Minimum = 1m;
                pps.Maximum = 200000m;
                pps.Increment = 100m;
                pps.Dock = DockStyle.Left;
                pps.Width = 180;
                pps.Margin = new Padding(4, 8, 4, 8);
                ppsBox[a] = pps;

                g.Controls.Add(name, 0, row);
                g.Controls.Add(vel, 1, row);
                g.Controls.Add(pps, 2, row);
                g.Controls.Add(acc, 3, row);
            }
            host.Controls.Add(g);
        }

        /// <summary>
        /// x is the left edge inside the sub-tab row; AXIS is placed at 8 and SPEEDS at 168.
        /// </summary>
        private Button MakeSubTab(string text, int x, bool selected)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, 6);
            b.Size = new Size(150, 40);
            b.Font = UiStyle.FaceBold;
            // Turned off so the BackColor set by StyleSubTab is drawn instead of the system style.
            b.UseVisualStyleBackColor = false;
            StyleSubTab(b, selected);
            return b;
        }

        /// <summary>
        /// The selected tab uses the light sheet color with dark text; the other tab is a darker
        /// popup button.
        /// </summary>
        private static void StyleSubTab(Button b, bool selected)
        {
            if (selected)
            {
                b.BackColor = Color.FromArgb(236, 240, 248);
                b.ForeColor = Color.FromArgb(16, 28, 40);
                b.FlatStyle = FlatStyle.Standard;
            }
            else
            {
                b.BackColor = Color.FromArgb(72, 92, 114);
                b.ForeColor = Color.FromArgb(230, 236, 242);
                b.FlatStyle = FlatStyle.Popup;
            }
        }

        /// <summary>
        /// Hides the speeds sheet and brings the axis sheet to the front, then restyles both switch
        /// buttons.
        /// </summary>
        private void ShowAxisSheet()
        {
            speedsHost.Visible = false;
            axisHost.Visible = true;
            axisHost.BringToFront();
            StyleSubTab(axisTabButton, true);
            StyleSubTab(speedsTabButton, false);
        }

        /// <summary>
        /// The mirror of ShowAxisSheet for the SPEEDS sheet.
        /// </summary>
        private void ShowSpeedsSheet()
        {
            axisHost.Visible = false;
            speedsHost.Visible = true;
            speedsHost.BringToFront();
            StyleSubTab(axisTabButton, false);
            StyleSubTab(speedsTabButton, true);
        }

        // Jog button: raises JogAxisClicked on every mouse down.
        private Button JogButton(string text, char letter, int direction)
        {
            // Uses MouseDown rather than Click, so the event fires when the button is pressed,
            // once per press.
            Button b = new Button();
            b.Text = text;
            b.Font = UiStyle.FaceBold;
            b.Dock = DockStyle.Top;
            b.Height = 36;
            b.Margin = new Padding(2, 6, 2, 6);
            b.Tag = letter;
            // The letter and direction come from the closure, not from Tag.
            b.MouseDown += delegate
            {
                if (JogAxisClicked != null)
                {
                    JogAxisClicked.Invoke(letter, direction);
                }
            };
            return b;
        }

        /// <summary>
        /// Raised only when the sender is a button and a handler is attached; the letter comes from
        /// the char Tag.
        /// </summary>
        private void OnHomeAxisClick(object sender, EventArgs e)
        {
            Button b = sender as Button;
            if (b == null || HomeAxisClicked == null)
            {
                return;
            }
            HomeAxisClicked((char)b.Tag);
        }

        /// <summary>
        /// Works the same way as OnHomeAxisClick for the G0 H buttons.
        /// </summary>
        private void OnRapidHomeClick(object sender, EventArgs e)
        {
            Button b = sender as Button;
            if (b == null || RapidHomeClicked == null)
            {
                return;
            }
            RapidHomeClicked((char)b.Tag);
        }

        // One arm length: caption on top, then the number box below it.
        private static Panel WrapKin(string title, NumericUpDown box)
        {
            // An 84 px panel that holds the 36 px caption and the 40 px box.
            Panel p = new Panel { Dock = DockStyle.Top, Height = 84 };
            Label cap = new Label();
            cap.Text = title;
            cap.Font = UiStyle.Face;
            cap.AutoSize = false;
            cap.Dock = DockStyle.Top;
            cap.Height = 36;
            box.Dock = DockStyle.Top;
            box.Height = 40;
            // The box is added before the caption, so the caption docks to the top first and the
            // box sits below it.
            p.Controls.Add(box);
            p.Controls.Add(cap);
            return p;
        }

        /// <summary>
        /// Arm length boxes take 1 to 2000 mm at one decimal place.
        /// </summary>
        private static NumericUpDown KinNud(decimal startMm)
        {
            NumericUpDown n = new BigNumericUpDown();
            n.DecimalPlaces = 1;
            n.Minimum = 1m;
            n.Maximum = 2000m;
            n.Increment = 1m;
            // startMm must lie within 1 to 2000, or setting Value throws.
            n.Value = startMm;
            return n;
        }

        /// <summary>
        /// A bold header label that fills its table cell.
        /// </summary>
        private static Label Head(string text)
        {
            return new Label
            {
                Text = text,
                Font = UiStyle.FaceBold,
                TextAlign = ContentAlignment.MiddleLeft,
                Dock = DockStyle.Fill,
                AutoSize = false
            };
        }

        /// <summary>
        /// Returns the value limited to the box's current Minimum and Maximum without changing the
        /// box, so a value read from a config can be assigned to Value without throwing.
        /// </summary>
        private static decimal ClampDec(decimal v, NumericUpDown box)
        {
            if (v < box.Minimum)
            {
                return box.Minimum;
            }
            if (v > box.Maximum)
            {
                return box.Maximum;
            }
            return v;
        }
    }
}
