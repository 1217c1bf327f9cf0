/*
 * Runs the main window of a six-axis arm controller. Sliders, buttons and two editors turn user
 * actions into G-code lines queued on a RobotSerial link, and a 3D view mirrors the slider pose.
 * Two 80 ms timers pump that queue, and a third steps point play or a G-code run forward one line
 * per tick while robot.IsBusy is false, holding at M0 and after G28. Board replies reach the UI
 * thread through SafeInvoke and fill the pulse table, the slider markers and the log. Three play
 * indices, -1 when idle, gate runs and feedback, and applyingFeedback lets code move sliders
 * without sending anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RoboSharpControl
{
    /// <summary>
    /// 3D arm model plus Robot743 serial control for the H743 board.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Point-editor autosave in the user's Personal folder. LoadSequence reads it at start-up,
        /// and SaveSequence rewrites it after every add, delete, load or save of points.
        /// </summary>
        private readonly string sequencePath;
        /// <summary>
        /// G-code editor autosave. SaveGcode writes here whatever file the Save and Load dialogs
        /// last used, and closing the form writes it again.
        /// </summary>
        private readonly string gcodePath;
        /// <summary>
        /// Folder and file name offered by the G-code dialogs. It starts as the autosave path and
        /// then follows the last file saved or loaded.
        /// </summary>
        private string lastGcodeFile;
        private readonly AppSettings settings;
        /// <summary>
        /// Per-axis configuration that SettingsPage edits in place. Slider ranges, homing targets
        /// and feeds, the ERECT move and the M-code lists are all read from it, and AxisConfig.Save
        /// writes it back on page switches and at close.
        /// </summary>
        private readonly AxisConfig[] axes;
        private ComboBox portBox;
        private Button connectButton;
        private Label identLabel;
        /// <summary>
        /// Joint sliders; j1 to j6 stand for the axis letters X, Y, Z, A, B and C in SliderFor,
        /// ProgrammedDeg, HookSlider and the home buttons.
        /// </summary>
        private JointSlider j1;
        private JointSlider j2;
        private JointSlider j3;
        private JointSlider j4;
        private JointSlider j5;
        private JointSlider j6;
        /// <summary>
        /// Gripper angle. It redraws the 3D view and is stored in saved points, but a change sends
        /// nothing to the board.
        /// </summary>
        private JointSlider grip;
        /// <summary>
        /// Value used as the F word of manual joint moves, jogs and servo re-commands; every sender
        /// raises it to at least 1 before formatting.
        /// </summary>
        private JointSlider feed;
        /// <summary>
        /// Wrist position in millimetres, refreshed from forward kinematics unless the box has
        /// focus. Go XYZ sends these three values as a Cartesian G0.
        /// </summary>
        private NumericUpDown cartX;
        private NumericUpDown cartY;
        private NumericUpDown cartZ;
        /// <summary>
        /// Seconds to dwell after each point during point play. OnPosePlayTick turns it into a G4 P
        /// value in milliseconds, and OnFormClosed stores it in settings.
        /// </summary>
        private NumericUpDown dwellBox;
        /// <summary>
        /// Exactly one of the two is checked. Only jointMode's CheckedChanged is wired; it fires on
        /// every switch, because checking one radio button in a container unchecks the other.
        /// </summary>
        private RadioButton jointMode;
        private RadioButton cartMode;
        private RichTextBox poseBox;
        /// <summary>
        /// Set while ColorizePoseBox runs, so its own selection moves neither re-enter the
        /// colouring nor overwrite the remembered mark.
        /// </summary>
        private bool poseColoring;
        /// <summary>
        /// Last user selection in the point editor. Buttons take focus away from the editor, and
        /// this mark still tells them which point lines were chosen.
        /// </summary>
        private int poseMarkStart;
        private int poseMarkLen;
        private RichTextBox gcodeBox;
        private Button gcodeRunButton;
        private Button gcodeStopButton;
        private Button posePlayButton;
        private bool gcodeColoring;
        /// <summary>
        /// True once a run has stopped at an M0. Only OnResumeGcode clears it and restarts the play
        /// timer.
        /// </summary>
        private bool gcodeHostPaused;
        /// <summary>
        /// True once a run has sent a G28. The play timer stays stopped until a board line
        /// containing both &gt;HOME: and DONE arrives.
        /// </summary>
        private bool gcodeWaitHome;
        /// <summary>
        /// Start of the yellow run highlight in the G-code editor, or -1 when none is drawn.
        /// Together with gcodeHlLen it lets ClearGcodeHighlight undo exactly that span.
        /// </summary>
        private int gcodeHlStart = -1;
        private int gcodeHlLen;
        private ToolTip tips;
        private RichTextBox logBox;
        private Font logFont;
        private ToolStripStatusLabel statusLink;
        private ToolStripStatusLabel statusQueue;
        private Panel teachPage;
        private SettingsPage settingsPage;
        private CameraPage cameraPage;
        private Button movementTabButton;
        private Button settingsTabButton;
        private Button cameraTabButton;
        /// <summary>
        /// Set by the --sweep-j6 command-line switch; OnFirstShown then schedules the camera sweep.
        /// </summary>
        private bool sweepOnStart;
        private readonly RobotSerial robot = new RobotSerial();
        private readonly ArmView3D view = new ArmView3D();
        private readonly List<NamedPose> sequence = new List<NamedPose>();
        /// <summary>
        /// One label per axis row, in the order X, Y, Z, A, B, C, for the 743 count, 407 count,
        /// error and PWM columns. They stay null until BuildPulsePanel runs, and the apply methods
        /// check for that.
        /// </summary>
        private Label[] pulse743;
        private Label[] pulse407;
        private Label[] pulseErr;
        private Label[] pulsePwm;
        private Label pulseFoot;
        /// <summary>
        /// Next index into gcodePlayWords while a G-code run is active, otherwise -1. With
        /// posePlayIndex and linePlayIndex it decides whether playback is running, which blocks new
        /// runs and keeps board feedback off the sliders.
        /// </summary>
        private int playIndex = -1;
        /// <summary>
        /// Next point to send during point play; -1 when point play is idle.
        /// </summary>
        private int posePlayIndex = -1;
        /// <summary>
        /// UI-thread timer. Every 80 ms it picks up the jog file, pumps the serial queue and
        /// refreshes the status text.
        /// </summary>
        private System.Windows.Forms.Timer pumpTimer;
        /// <summary>
        /// Thread-pool timer that also pumps the serial queue every 80 ms, independent of the UI
        /// message loop.
        /// </summary>
        private System.Threading.Timer pumpThread;
        /// <summary>
        /// Shared by G-code runs, point play and line play. Each Stop method stops it only when the
        /// other two modes are idle, and each tick serves whichever mode is active.
        /// </summary>
        private System.Windows.Forms.Timer playTimer;
        private string lastPoseFile;
        private string lastSettingsFile;
        /// <summary>
        /// Comment-stripped, non-empty editor lines captured by BuildGcodePlay when Run is pressed.
        /// gcodePlayRawIndex holds, entry for entry, the editor line each word came from, which is
        /// used for highlighting.
        /// </summary>
        private string[] gcodePlayWords;
        private int[] gcodePlayRawIndex;
        private DateTime playSentAt = DateTime.MinValue;
        /// <summary>
        /// While true, slider changes come from code rather than the user. UpdateViewFromSliders
        /// and the joint senders return at once, so setting sliders from feedback or from a pose
        /// never echoes a G0 back to the board.
        /// </summary>
        private bool applyingFeedback = false;
        /// <summary>
        /// Time of the last user slider move or jog. Board position reports leave slider values
        /// alone for 900 ms after it, so they do not pull back a drag.
        /// </summary>
        private DateTime lastUserMove = DateTime.MinValue;
        /// <summary>
        /// Time of the last throttled joint send; a drag sends at most one G0 every 150 ms.
        /// </summary>
        private DateTime lastJointSend = DateTime.MinValue;
        /// <summary>
        /// Caps Lock state seen at the last check, so the tooltip under the pointer pops up only
        /// when the lock goes from off to on.
        /// </summary>
        private bool capsTips = false;
        /// <summary>
        /// Stops OnPortDropDown from running again while its queued re-open of the list is still
        /// pending.
        /// </summary>
        private bool refreshingPorts = false;
        private readonly List<NamedPose> linePlay = new List<NamedPose>();
        private int linePlayIndex = -1;
        /// <summary>
        /// Segment trace file in the temp folder. StartJointLinePlay truncates it, and Log appends
        /// every line starting with &gt;SEG:, &gt;CART:, &gt;LN:, &gt;CAN: or &gt;&gt;Line.
        /// </summary>
        private readonly string segLogPath = Path.Combine(Path.GetTempPath(), "RoboSharpSeg.log");

        public MainForm(string[] args)
        {
            // The sweep flag is read first; OnFirstShown acts on it once the window is on screen.
            sweepOnStart = HasSweepArg(args);
            RevisionInfo.Load();
            Text = RevisionInfo.Caption;
            Width = 1600;
            Height = 900;
            MinimumSize = new Size(1320, 760);
            Font = UiStyle.Face;
            BackColor = Color.FromArgb(236, 239, 244);
            sequencePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RoboSharpControlPoses.txt");
            gcodePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RoboSharpControl.gcode");
            lastGcodeFile = gcodePath;
            lastPoseFile = sequencePath;
            // Settings and axis configuration load before BuildUi, which reads the saved dwell
            // time and passes axes to SettingsPage and ApplyJointRanges.
            settings = AppSettings.Load();
            axes = AxisConfig.Defaults();
            AxisConfig.Load(axes);
            KinConfig.Load();
            // Window bounds come from the settings loaded just above.
            ApplySavedBounds();
            BuildUi();
            // Serial events are hooked only after the controls exist, because their handlers write
            // to labels, sliders and the log.
            robot.LineReceived += OnRobotLine;
            robot.StatusChanged += OnRobotStatus;
            robot.PositionReceived += OnRobotPosition;
            // Both editors are filled after BuildUi has created them; LoadSequence also builds the
            // point list from the text.
            LoadSequence();
            LoadGcode();
            RefreshPorts();
            // Draws the starting slider pose and fills the XYZ boxes before the window appears.
            UpdateViewFromSliders();
            // Splitter layout, maximising and the automatic port open wait for the first Shown
            // event, when the controls have their real sizes.
            Shown += OnFirstShown;
            // Both pump timers run at 80 ms, one on the UI thread and one on a thread-pool thread.
            // The play timer is created stopped; Run, point play, Resume and a homing-done report
            // start it.
            pumpTimer = new System.Windows.Forms.Timer();
            pumpTimer.Interval = 80;
            pumpTimer.Tick += OnPumpTick;
            pumpTimer.Start();
            pumpThread = new System.Threading.Timer(OnPumpThread, null, 80, 80);
            playTimer = new System.Windows.Forms.Timer();
            playTimer.Interval = 150;
            playTimer.Tick += OnPlayTick;
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close request with CloseReason.None is refused and logged. Any other reason saves
            // window layout, splitters, G-code and settings and stops the camera video before the
            // base handler runs.
            if (e.CloseReason != CloseReason.None)
            {
                SaveWindowBounds();
                SaveSplitterDistances();
                SaveGcode();
                settings.Save();
                if (cameraPage != null)
                    cameraPage.StopVideo();
                CloseLog.WriteClosing(e.CloseReason, e.CloseReason == CloseReason.UserClosing, false);
            }
            else
            {
                // Cancelling and returning early skips base.OnFormClosing, so FormClosing
                // subscribers never see the refused request.
                e.Cancel = true;
                CloseLog.WriteClosing(e.CloseReason, false, true);
                return;
            }
            base.OnFormClosing(e);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Delete is handled here for editable rich text boxes. A selection is removed,
            // otherwise the single character after the caret, and the key is consumed either way.
            // Example: with the caret at index 4 in 'G0 X10' the '1' is removed and the caret
            // stays at 4.
            if (keyData == Keys.Delete)
            {
                RichTextBox box = ActiveControl as RichTextBox;
                if (box != null && !box.ReadOnly && box.Enabled)
                {
                    if (box.SelectionLength > 0)
                        box.SelectedText = "";
                    else if (box.SelectionStart < box.TextLength)
                    {
                        int start = box.SelectionStart;
                        box.Select(start, 1);
                        box.SelectedText = "";
                        // Select and replace move the caret, so it is put back where the deleted
                        // character was.
                        box.SelectionStart = start;
                    }
                    // Returning true ends processing of the key, also when the caret is at the end
                    // and nothing was deleted.
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        private void ApplySavedBounds()
        {
            // The default is the primary screen's working area.
            Rectangle bounds = Screen.PrimaryScreen.WorkingArea;
            StartPosition = FormStartPosition.Manual;
            // The saved rectangle is used only if it meets the minimum size, X is not
            // int.MinValue, and BoundsOnScreen finds an overlap with some monitor.
            if (settings.WindowW >= MinimumSize.Width &&
                settings.WindowH >= MinimumSize.Height &&
                settings.WindowX != int.MinValue)
            {
                Rectangle saved = new Rectangle(settings.WindowX, settings.WindowY,
                    settings.WindowW, settings.WindowH);
                if (BoundsOnScreen(saved))
                    bounds = saved;
            }
            // Bounds are set before maximising, so they become the normal-state rectangle the
            // window returns to when restored.
            Bounds = bounds;
            WindowState = FormWindowState.Maximized;
        }

        private void SaveWindowBounds()
        {
            // When maximised or minimised, Bounds describes that state, so RestoreBounds supplies
            // the normal rectangle. WindowMaximized is written as 1 whatever the state.
            Rectangle normal = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WindowX = normal.X;
            settings.WindowY = normal.Y;
            settings.WindowW = normal.Width;
            settings.WindowH = normal.Height;
            settings.WindowMaximized = 1;
        }

        /// <summary>
        /// Any intersection with any screen's working area is enough, even a strip one pixel wide.
        /// A rectangle that touches no current monitor fails and ApplySavedBounds falls back to the
        /// primary screen.
        /// </summary>
        private static bool BoundsOnScreen(Rectangle box)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(box))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds every page and control once. Later code only shows, hides, fills and restyles
        /// these controls.
        /// </summary>
        private void BuildUi()
        {
            tips = new ToolTip();
            tips.AutoPopDelay = 12000;
            tips.InitialDelay = 400;
            tips.ReshowDelay = 200;
            // Tips are owner-drawn so OnTipPopup can size them for wrapped text. They are active
            // only while Caps Lock is on, and ApplyTipLock keeps that in step.
            tips.OwnerDraw = true;
            tips.Active = Control.IsKeyLocked(Keys.CapsLock);
            capsTips = tips.Active;
            tips.Popup += OnTipPopup;
            tips.Draw += OnTipDraw;
            // KeyPreview lets the form's OnKeyUp see Caps Lock whichever control has focus.
            KeyPreview = true;

            Panel top = MakePanel(DockStyle.Top, 64, Color.FromArgb(28, 48, 66));
            portBox = new ComboBox();
            portBox.DropDownStyle = ComboBoxStyle.DropDownList;
            portBox.Font = UiStyle.Face;
            portBox.Width = 320;
            portBox.Location = new Point(12, 14);
            // Opening the list rescans the ports first.
            portBox.DropDown += OnPortDropDown;
            Tip(portBox, "COM port list. Opening this box scans the ports again.");
            Button refreshPorts = MakeButton("Refresh", 340, 12, 120);
            refreshPorts.Click += (a, b) => RefreshPorts();
            Tip(refreshPorts, "Rescan COM ports. Prefer Robot743 / COM20 MEG.");
            connectButton = MakeButton("Connect", 468, 12, 140);
            connectButton.Click += OnConnectClick;
            Tip(connectButton, "Open or close the 743 USB serial port.");
            Button ping = MakeButton("Ping", 616, 12, 90);
            ping.Click += (a, b) => robot.Ping();
            Tip(ping, "Send a ping and show the 743 ident line.");
            identLabel = new Label();
            identLabel.ForeColor = Color.White;
            identLabel.Font = UiStyle.Face;
            identLabel.AutoSize = false;
            identLabel.Location = new Point(716, 16);
            identLabel.Size = new Size(480, 32);
            identLabel.AutoEllipsis = true;
            identLabel.Text = "Disconnected — pick Robot743 Com";
            top.Controls.Add(portBox);
            top.Controls.Add(refreshPorts);
            top.Controls.Add(connectButton);
            top.Controls.Add(ping);
            top.Controls.Add(identLabel);

            Panel left = MakePanel(DockStyle.Left, 640, Color.FromArgb(245, 247, 250));
            left.Padding = new Padding(8);
            Label title = Section("Manual joints (deg)");
            // Each joint slider starts at -180 to 180 degrees with its start angle;
            // ApplyJointRanges later replaces the limits with the configured ones.
            j1 = new JointSlider("J1 Base X", -180, 180, 0, true);
            j2 = new JointSlider("J2 Shldr Y", -180, 180, 20, true);
            j3 = new JointSlider("J3 Elbow Z", -180, 180, 50, true);
            j4 = new JointSlider("J4 Wrist A", -180, 180, 0, true);
            j5 = new JointSlider("J5 B", -180, 180, 0, true);
            j6 = new JointSlider("J6 C", -180, 180, 0, true);
            grip = new JointSlider("Gripper", 0, 90, 0);
            feed = new JointSlider("Feed F", 5, 200, 40);
            // Only the six joints get the send-on-move handlers; the letter is the G-code word
            // sent for that slider.
            HookSlider(j1, 'X');
            HookSlider(j2, 'Y');
            HookSlider(j3, 'Z');
            HookSlider(j4, 'A');
            HookSlider(j5, 'B');
            HookSlider(j6, 'C');
            j1.HomeClicked += () => OnHomeAxis('X');
            j2.HomeClicked += () => OnHomeAxis('Y');
            j3.HomeClicked += () => OnHomeAxis('Z');
            j4.HomeClicked += () => OnHomeAxis('A');
            j5.HomeClicked += () => OnHomeAxis('B');
            j6.HomeClicked += () => OnHomeAxis('C');
            // GetJogStep reads settingsPage when it is called, so these step sources work once
            // settingsPage exists. The J1–J4 and gripper sources are assigned after it is built.
            j5.StepSource = GetJogStep;
            j6.StepSource = GetJogStep;
            feed.StepSource = GetJogStep;
            // The six joint tips set here are rewritten per axis type by ApplyJointRanges once the
            // settings page exists.
            InstallJointJogTips();
            // The gripper slider only redraws the view.
            grip.ValueChanging += UpdateViewFromSliders;
            grip.ValueCommitted += UpdateViewFromSliders;

            Panel mode = new Panel();
            mode.Height = 44;
            mode.Dock = DockStyle.Top;
            jointMode = new RadioButton();
            jointMode.Text = "Joint  M211 S0";
            // Set before CheckedChanged is wired, so start-up sends no M211.
            jointMode.Checked = true;
            jointMode.Location = new Point(10, 8);
            jointMode.AutoSize = true;
            cartMode = new RadioButton();
            cartMode.Text = "Cartesian mm  M211 S1";
            cartMode.Location = new Point(160, 8);
            cartMode.AutoSize = true;
            // Checking either radio button changes jointMode, so this one handler queues M211 S0
            // or M211 S1 on every switch.
            jointMode.CheckedChanged += OnModeChanged;
            mode.Controls.Add(jointMode);
            mode.Controls.Add(cartMode);

            Panel xyz = new Panel();
            xyz.Height = 48;
            xyz.Dock = DockStyle.Top;
            cartX = MakeXyz(xyz, "X", 8);
            cartY = MakeXyz(xyz, "Y", 140);
            cartZ = MakeXyz(xyz, "Z", 272);
            Button goXyz = MakeButton("Go XYZ", 330, 6, 78);
            goXyz.Click += OnGoXyz;
            Tip(goXyz, "Cartesian G0 to X Y Z mm (M211 S1). Straight line in world millimetres.");
            xyz.Controls.Add(goXyz);

            Panel actions = new Panel();
            actions.Height = 198;
            actions.Dock = DockStyle.Top;
            Button home = MakeButton("G28", 8, 8, 100);
            home.Click += OnHome;
            Tip(home, "Home selected axes (G28). Blocks later G-code until finished.");
            Button vertical = MakeButton("ERECT", 380, 8, 120);
            vertical.BackColor = Color.FromArgb(180, 220, 140);
            vertical.Click += (a, b) => OnGoVertical();
            Tip(vertical, "Move to erect pose at 40 deg/s: J1=0, J2=90, J3=0, J4=0 (world).");
            Button save = MakeButton("Save pose", 116, 8, 140);
            save.Click += OnSavePose;
            Tip(save, "Append the current joint angles as a new point line.");
            Button delete = MakeButton("Delete", 264, 8, 110);
            delete.UseMnemonic = false;
            delete.Click += OnDeletePose;
            Tip(delete, "Delete the selected point line(s) from the editor.");
            Button m0 = MakeButton("M0 pause", 8, 54, 140);
            m0.Click += (a, b) => robot.EnqueueLine("M0");
            Tip(m0, "M0: pause the 743 program. Use Resume 0x01 to continue.");
            Button resume = MakeButton("Resume 0x01", 156, 54, 160);
            resume.Click += OnResumeGcode;
            Tip(resume, "Resume after M0 (0x01). Continues G-code RUN if it is paused.");
            Button estop = MakeButton("ESTOP 0x08", 8, 100, 160);
            estop.BackColor = Color.FromArgb(176, 52, 42);
            estop.ForeColor = Color.White;
            estop.FlatStyle = FlatStyle.Flat;
            estop.Click += OnEstop;
            Tip(estop, "Emergency stop (0x08). Clears the queue and aborts motion.");
            Button lineAb = MakeButton("Line A→B", 380, 100, 160);
            lineAb.BackColor = Color.FromArgb(180, 210, 255);
            lineAb.Click += OnAppendLineFromPoses;
            Tip(lineAb, "Append Cartesian G0s plus M0 after each move. Resume 0x01 to continue.");
            Label dwellLabel = new Label();
            dwellLabel.Text = "Dwell s";
            dwellLabel.Font = UiStyle.Face;
            dwellLabel.Location = new Point(180, 108);
            dwellLabel.AutoSize = true;
            // Dwell runs from 0.2 to 30 s in 0.1 s steps. The saved PlayDwellSec must lie in that
            // range, because the NumericUpDown Value setter throws for values outside Minimum and
            // Maximum.
            dwellBox = new BigNumericUpDown();
            dwellBox.DecimalPlaces = 1;
            dwellBox.Minimum = 0.2m;
            dwellBox.Maximum = 30m;
            dwellBox.Increment = 0.1m;
            dwellBox.Value = (decimal)settings.PlayDwellSec;
            dwellBox.Width = 90;
            dwellBox.Location = new Point(280, 104);
            Button home231 = MakeButton("H2>H3>H1>ERECT", 8, 148, 520);
            home231.BackColor = Color.FromArgb(180, 220, 140);
            home231.Click += OnHome231Erect;
            Tip(home231, "Home shoulder (Y), then elbow (Z), then base (X). Each G28 finishes before the next. Then ERECT at 40 deg/s.");
            actions.Controls.Add(home231);
            actions.Controls.Add(home);
            actions.Controls.Add(vertical);
            actions.Controls.Add(save);
            actions.Controls.Add(delete);
            actions.Controls.Add(m0);
            actions.Controls.Add(resume);
            actions.Controls.Add(estop);
            actions.Controls.Add(lineAb);
            actions.Controls.Add(dwellLabel);
            actions.Controls.Add(dwellBox);

            poseBox = new RichTextBox();
            poseBox.Dock = DockStyle.Fill;
            poseBox.Font = UiStyle.Mono;
            poseBox.DetectUrls = false;
            poseBox.WordWrap = false;
            poseBox.AcceptsTab = true;
            poseBox.ShortcutsEnabled = true;
            poseBox.HideSelection = false;
            poseBox.ScrollBars = RichTextBoxScrollBars.Both;
            poseBox.BorderStyle = BorderStyle.None;
            poseBox.BackColor = Color.Black;
            poseBox.ForeColor = Color.FromArgb(230, 230, 230);
            poseBox.TextChanged += OnPoseTextChanged;
            // Selection changes and mouse-up record the mark, so later button clicks still see the
            // chosen lines. A double-click moves the arm to the point at the caret and sends it.
            poseBox.SelectionChanged += (a, b) => RememberPoseMark();
            poseBox.MouseUp += (a, b) => RememberPoseMark();
            poseBox.MouseDoubleClick += (a, b) => ApplySelectedPose(true);

            Panel poseHost = new Panel();
            poseHost.Dock = DockStyle.Fill;
            poseHost.BackColor = Color.FromArgb(18, 22, 28);
            Panel poseButtons = new Panel();
            poseButtons.Dock = DockStyle.Top;
            poseButtons.Height = 96;
            poseButtons.BackColor = Color.FromArgb(18, 22, 28);
            posePlayButton = MakeButton("Play", 6, 4, 80);
            posePlayButton.BackColor = Color.FromArgb(32, 150, 72);
            posePlayButton.ForeColor = Color.White;
            posePlayButton.FlatStyle = FlatStyle.Flat;
            posePlayButton.Click += OnPlayPoses;
            Tip(posePlayButton, "Play saved points in order. Each G0 finishes (G4) before the next. Dwell s after each point.");
            Button poseStop = MakeButton("Stop", 90, 4, 80);
            poseStop.BackColor = Color.FromArgb(176, 52, 42);
            poseStop.ForeColor = Color.White;
            poseStop.FlatStyle = FlatStyle.Flat;
            poseStop.Click += OnStopPoses;
            Tip(poseStop, "Stop point-to-point play and abort motion.");
            Button poseSave = MakeButton("Save", 174, 4, 80);
            poseSave.ForeColor = Color.White;
            poseSave.BackColor = Color.FromArgb(50, 70, 96);
            poseSave.FlatStyle = FlatStyle.Flat;
            poseSave.Click += OnSavePoseFile;
            Tip(poseSave, "Save the point editor to a file.");
            Button poseLoad = MakeButton("Load", 258, 4, 80);
            poseLoad.ForeColor = Color.White;
            poseLoad.BackColor = Color.FromArgb(50, 70, 96);
            poseLoad.FlatStyle = FlatStyle.Flat;
            poseLoad.Click += OnLoadPoseFile;
            Tip(poseLoad, "Load a point file into the editor.");
            Button poseGo = MakeButton(">>Point", 6, 48, 140);
            poseGo.BackColor = Color.FromArgb(32, 150, 72);
            poseGo.ForeColor = Color.White;
            poseGo.FlatStyle = FlatStyle.Flat;
            poseGo.Click += OnGoPoint;
            Tip(poseGo, "G90 joint move to the J1–J4 angles on the selected point line.");
            Button linePoints = MakeButton(">>Line", 150, 48, 140);
            linePoints.BackColor = Color.FromArgb(32, 150, 72);
            linePoints.ForeColor = Color.White;
            linePoints.FlatStyle = FlatStyle.Flat;
            linePoints.Click += OnGoPointLine;
            Tip(linePoints, "Point-editor >>Line: click P1, or drag across P1 and P2 (partial lines are enough). Not the G-code >>Line.");
            Button pointGcode = MakeButton("P>Gcode", 294, 48, 160);
            pointGcode.BackColor = Color.FromArgb(180, 210, 255);
            pointGcode.FlatStyle = FlatStyle.Flat;
            pointGcode.Click += OnPointToGcode;
            Tip(pointGcode, "Append G90 G0 X Y Z F S1 for this point (Cartesian mm on the G0 line, no M211).");
            poseButtons.Controls.Add(posePlayButton);
            poseButtons.Controls.Add(poseStop);
            poseButtons.Controls.Add(poseSave);
            poseButtons.Controls.Add(poseLoad);
            poseButtons.Controls.Add(poseGo);
            poseButtons.Controls.Add(linePoints);
            poseButtons.Controls.Add(pointGcode);
            // The fill control is added first and the docked bar after it. WinForms docks controls
            // from the last added to the first, so the button bar takes the top edge and the
            // editor fills the rest.
            poseHost.Controls.Add(poseBox);
            poseHost.Controls.Add(poseButtons);

            Panel pulsePanel = BuildPulsePanel();

            Panel jointCards = new Panel();
            jointCards.Dock = DockStyle.Fill;
            jointCards.BackColor = left.BackColor;
            FlowLayoutPanel jointColumn = new FlowLayoutPanel();
            jointColumn.Dock = DockStyle.Fill;
            jointColumn.FlowDirection = FlowDirection.TopDown;
            jointColumn.WrapContents = false;
            jointColumn.AutoScroll = true;
            jointColumn.BackColor = left.BackColor;
            // The column stacks rows top-down without wrapping and scrolls when they overflow;
            // FitJointRows widens every row to the column on resize.
            AddJointRow(jointColumn, title);
            AddJointRow(jointColumn, j1);
            AddJointRow(jointColumn, j2);
            AddJointRow(jointColumn, j3);
            AddJointRow(jointColumn, j4);
            AddJointRow(jointColumn, j5);
            AddJointRow(jointColumn, j6);
            AddJointRow(jointColumn, grip);
            AddJointRow(jointColumn, feed);
            AddJointRow(jointColumn, mode);
            AddJointRow(jointColumn, xyz);
            AddJointRow(jointColumn, actions);
            jointColumn.Resize += (a, b) => FitJointRows(jointColumn);
            jointCards.Controls.Add(jointColumn);

            SplitContainer middle = new SplitContainer();
            middle.Orientation = Orientation.Horizontal;
            // Size is set before SplitterDistance so the distance fits the initial panel limits.
            // ApplySplitterDistances later restores the saved positions.
            middle.Size = new Size(640, 900);
            middle.SplitterWidth = 8;
            middle.Panel1MinSize = 180;
            middle.Panel2MinSize = 160;
            middle.SplitterDistance = 560;
            middle.Dock = DockStyle.Fill;
            middle.BackColor = Color.FromArgb(40, 52, 66);
            middle.Panel1.Controls.Add(jointCards);
            middle.Panel2.Controls.Add(pulsePanel);
            left.Controls.Add(middle);

            Panel logPanel = MakePanel(DockStyle.Bottom, 160, Color.FromArgb(18, 22, 28));
            // Kept in a field so LogColored can reapply the font to each appended line.
            logFont = UiStyle.Mono;
            logBox = new System.Windows.Forms.RichTextBox();
            logBox.ReadOnly = true;
            logBox.DetectUrls = false;
            logBox.WordWrap = false;
            logBox.HideSelection = false;
            logBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            logBox.Dock = DockStyle.Fill;
            logBox.BorderStyle = BorderStyle.None;
            logBox.BackColor = Color.FromArgb(18, 22, 28);
            logBox.ForeColor = Color.White;
            logBox.Font = logFont;
            logPanel.Controls.Add(logBox);

            StatusStrip strip = new StatusStrip();
            strip.Font = UiStyle.Face;
            statusLink = new ToolStripStatusLabel("Link down");
            statusQueue = new ToolStripStatusLabel("Q 0");
            strip.Items.Add(statusLink);
            strip.Items.Add(new ToolStripStatusLabel("|"));
            strip.Items.Add(statusQueue);
            strip.Items.Add(new ToolStripStatusLabel(RevisionInfo.Caption));

            view.Dock = DockStyle.Fill;
            view.MinimumSize = new Size(280, 200);

            Panel gcodeHost = new Panel();
            gcodeHost.Dock = DockStyle.Fill;
            gcodeHost.BackColor = Color.FromArgb(18, 22, 28);
            Panel gcodeButtons = new Panel();
            gcodeButtons.Dock = DockStyle.Top;
            gcodeButtons.Height = 96;
            gcodeButtons.BackColor = Color.FromArgb(18, 22, 28);
            gcodeRunButton = MakeButton("Run", 6, 4, 120);
            gcodeRunButton.BackColor = Color.FromArgb(32, 150, 72);
            gcodeRunButton.ForeColor = Color.White;
            gcodeRunButton.FlatStyle = FlatStyle.Flat;
            gcodeRunButton.Click += OnPlay;
            Tip(gcodeRunButton, "Run the G-code editor from the top. Cartesian M211 S1 is a straight line.");
            gcodeStopButton = MakeButton("Stop", 130, 4, 120);
            gcodeStopButton.BackColor = Color.FromArgb(176, 52, 42);
            gcodeStopButton.ForeColor = Color.White;
            gcodeStopButton.FlatStyle = FlatStyle.Flat;
            gcodeStopButton.Click += OnStopPlay;
            Tip(gcodeStopButton, "Stop G-code run and abort motion.");
            Button gcodePause = MakeButton("Pause", 254, 4, 130);
            gcodePause.ForeColor = Color.White;
            gcodePause.BackColor = Color.FromArgb(180, 130, 40);
            gcodePause.FlatStyle = FlatStyle.Flat;
            gcodePause.Click += (a, b) => robot.EnqueueLine("M0");
            Tip(gcodePause, "M0 pause. Resume with Resume 0x01 on the left.");
            Button gcodeSave = MakeButton("Save", 6, 48, 120);
            gcodeSave.ForeColor = Color.White;
            gcodeSave.BackColor = Color.FromArgb(50, 70, 96);
            gcodeSave.FlatStyle = FlatStyle.Flat;
            gcodeSave.Click += OnSaveGcodeFile;
            Tip(gcodeSave, "Save the G-code editor to a file.");
            Button gcodeLoad = MakeButton("Load", 130, 48, 120);
            gcodeLoad.ForeColor = Color.White;
            gcodeLoad.BackColor = Color.FromArgb(50, 70, 96);
            gcodeLoad.FlatStyle = FlatStyle.Flat;
            gcodeLoad.Click += OnLoadGcodeFile;
            Tip(gcodeLoad, "Load a G-code file into the editor.");
            Button gcodeLine = MakeButton(">>Line", 254, 48, 130);
            gcodeLine.BackColor = Color.FromArgb(32, 150, 72);
            gcodeLine.ForeColor = Color.White;
            gcodeLine.FlatStyle = FlatStyle.Flat;
            gcodeLine.Click += OnGoGcodeLine;
            Tip(gcodeLine, "Send the G-code line at the caret (comments skipped).");
            gcodeButtons.Controls.Add(gcodeRunButton);
            gcodeButtons.Controls.Add(gcodeStopButton);
            gcodeButtons.Controls.Add(gcodePause);
            gcodeButtons.Controls.Add(gcodeSave);
            gcodeButtons.Controls.Add(gcodeLoad);
            gcodeButtons.Controls.Add(gcodeLine);
            gcodeBox = new RichTextBox();
            gcodeBox.Dock = DockStyle.Fill;
            gcodeBox.Font = UiStyle.Mono;
            gcodeBox.DetectUrls = false;
            gcodeBox.WordWrap = false;
            gcodeBox.AcceptsTab = true;
            gcodeBox.ShortcutsEnabled = true;
            gcodeBox.HideSelection = false;
            gcodeBox.ScrollBars = RichTextBoxScrollBars.Both;
            gcodeBox.BorderStyle = BorderStyle.None;
            gcodeBox.BackColor = Color.Black;
            gcodeBox.ForeColor = Color.FromArgb(230, 230, 230);
            gcodeBox.TextChanged += OnGcodeTextChanged;
            gcodeHost.Controls.Add(gcodeBox);
            gcodeHost.Controls.Add(gcodeButtons);

            SplitContainer gcodeSplit = new SplitContainer();
            gcodeSplit.Orientation = Orientation.Horizontal;
            gcodeSplit.Size = new Size(800, 600);
            gcodeSplit.SplitterWidth = 8;
            gcodeSplit.Panel1MinSize = 80;
            gcodeSplit.Panel2MinSize = 80;
            gcodeSplit.SplitterDistance = 280;
            gcodeSplit.Dock = DockStyle.Fill;
            gcodeSplit.BackColor = Color.FromArgb(40, 52, 66);
            gcodeSplit.Panel1.Controls.Add(gcodeHost);
            // The G-code editor sits above the point editor, and that pair sits left of the 3D
            // view in middleRight.
            gcodeSplit.Panel2.Controls.Add(poseHost);

            SplitContainer middleRight = new SplitContainer();
            middleRight.Orientation = Orientation.Vertical;
            middleRight.SplitterWidth = 8;
            middleRight.Size = new Size(800, 600);
            middleRight.SplitterDistance = 400;
            middleRight.Panel1MinSize = 180;
            middleRight.Panel2MinSize = 200;
            middleRight.Dock = DockStyle.Fill;
            middleRight.BackColor = Color.FromArgb(40, 52, 66);
            middleRight.Panel1.Controls.Add(gcodeSplit);
            middleRight.Panel2.Controls.Add(view);

            Panel pageLayout = new Panel();
            pageLayout.Dock = DockStyle.Fill;
            pageLayout.Controls.Add(middleRight);
            // logPanel is added after middleRight, so it docks to the bottom before the fill
            // control takes the rest.
            pageLayout.Controls.Add(logPanel);

            teachPage = new Panel();
            teachPage.Dock = DockStyle.Fill;
            teachPage.Controls.Add(pageLayout);
            teachPage.Controls.Add(left);

            // The settings page edits the same axes array. Its events come back into the sending,
            // homing, jogging and file methods here.
            settingsPage = new SettingsPage(axes);
            settingsPage.Dock = DockStyle.Fill;
            settingsPage.Visible = false;
            settingsPage.ApplyClicked += ApplySettingsAndServos;
            settingsPage.DriveModeChanged += ApplyLiveMap;
            settingsPage.ServoMapChanged += ApplyLiveMap;
            settingsPage.SaveToFlashClicked += SaveAxisSettingsToFlash;
            settingsPage.DumpFlashClicked += DumpFlashToLog;
            // The file handlers take sender and event arguments, so these lambdas pass null and
            // EventArgs.Empty.
            settingsPage.LoadFromFileClicked += () => OnLoadSettingsFile(null, EventArgs.Empty);
            settingsPage.SaveToFileClicked += () => OnSaveSettingsFile(null, EventArgs.Empty);
            settingsPage.HomeAxisClicked += OnHomeAxis;
            settingsPage.RapidHomeClicked += OnRapidHome;
            settingsPage.JogAxisClicked += (axis, direction) => OnJogAxis(axis, direction);
            settingsPage.GoHomeAllClicked += OnGoHomeAll;
            settingsPage.GoVerticalClicked += OnGoVertical;
            settingsPage.InstallTips(tips);
            // Ranges and jog tips need both the settings page and the tooltip object, so they are
            // applied here, not where the sliders were created.
            ApplyJointRanges();
            j1.StepSource = GetJogStep;
            j2.StepSource = GetJogStep;
            j3.StepSource = GetJogStep;
            j4.StepSource = GetJogStep;
            grip.StepSource = GetJogStep;

            Panel tabBar = MakePanel(DockStyle.Top, 56, Color.FromArgb(40, 52, 66));
            movementTabButton = MakePopupTab("Movement", 8, true);
            settingsTabButton = MakePopupTab("Settings", 236, false);
            cameraTabButton = MakePopupTab("Camera", 464, false);
            movementTabButton.Click += (a, b) => ShowMovementPage();
            settingsTabButton.Click += (a, b) => ShowSettingsPage();
            cameraTabButton.Click += (a, b) => ShowCameraPage();
            tabBar.Controls.Add(movementTabButton);
            tabBar.Controls.Add(settingsTabButton);
            tabBar.Controls.Add(cameraTabButton);

            cameraPage = new CameraPage();
            cameraPage.Visible = false;
            // The camera page sends through the same serial queue and checks link state through
            // these delegates.
            cameraPage.SendLine = robot.EnqueueLine;
            cameraPage.RobotIsOpen = () => robot.IsOpen;
            cameraPage.RobotIsBusy = () => robot.IsBusy;

            Panel pageHost = new Panel();
            pageHost.Dock = DockStyle.Fill;
            pageHost.Controls.Add(teachPage);
            pageHost.Controls.Add(settingsPage);
            pageHost.Controls.Add(cameraPage);

            MenuStrip menu = new MenuStrip();
            menu.Dock = DockStyle.Top;
            menu.GripStyle = ToolStripGripStyle.Hidden;
            menu.Padding = new Padding(6, 2, 0, 2);
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&Load Settings from File...", null, OnLoadSettingsFile);
            fileMenu.DropDownItems.Add("&Save Settings to File...", null, OnSaveSettingsFile);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("&Apply Settings to 743 (RAM)", null, (sender, e) => ApplySettingsAndServos());
            fileMenu.DropDownItems.Add("Flash &Motion Settings", null, (sender, e) =>
            {
                ShowSettingsPage();
                SaveAxisSettingsToFlash();
            });
            fileMenu.DropDownItems.Add("Flash>>&Log (read soap)", null, (sender, e) => DumpFlashToLog());
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("Update &Firmware", null, OpenRoboFlash);
            menu.Items.Add(fileMenu);
            MainMenuStrip = menu;

            // Added in reverse of their docking: the menu, added last, takes the very top, then
            // the status strip the bottom, then the connection bar and tab bar, and the page host
            // fills what is left.
            Controls.Add(pageHost);
            Controls.Add(tabBar);
            Controls.Add(top);
            Controls.Add(strip);
            Controls.Add(menu);
            UiStyle.ApplyNudsIn(this);
            // Starts on the Movement page, which also saves the axis configuration and applies the
            // slider ranges.
            ShowMovementPage();
        }
        private Button MakePopupTab(string text, int x, bool selected)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, 6);
            b.Size = new Size(220, 44);
            b.Font = UiStyle.FaceBold;
            b.FlatStyle = FlatStyle.Popup;
            b.UseVisualStyleBackColor = false;
            StylePopupTab(b, selected);
            return b;
        }

        /// <summary>
        /// The selected tab gets a light background and standard button style, the others a dark
        /// background and popup style.
        /// </summary>
        private static void StylePopupTab(Button b, bool selected)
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
        /// Settings-page edits are committed and saved to disk before leaving, and the sliders take
        /// any new ranges. The status text set here is overwritten by the next pump tick, within
        /// about 80 ms.
        /// </summary>
        private void ShowMovementPage()
        {
            settingsPage.StoreToConfig();
            AxisConfig.Save(axes);
            ApplyJointRanges();
            settingsPage.Visible = false;
            cameraPage.Visible = false;
            teachPage.Visible = true;
            teachPage.BringToFront();
            view.Invalidate();
            StylePopupTab(movementTabButton, true);
            StylePopupTab(settingsTabButton, false);
            StylePopupTab(cameraTabButton, false);
            statusQueue.Text = "Movement";
        }

        /// <summary>
        /// The page is refilled from axes first, so changes made elsewhere, such as a settings-file
        /// load, are shown.
        /// </summary>
        private void ShowSettingsPage()
        {
            settingsPage.LoadFromConfig();
            ApplyJointRanges();
            teachPage.Visible = false;
            cameraPage.Visible = false;
            settingsPage.Visible = true;
            settingsPage.BringToFront();
            StylePopupTab(movementTabButton, false);
            StylePopupTab(settingsTabButton, true);
            StylePopupTab(cameraTabButton, false);
            statusQueue.Text = "Settings";
        }

        /// <summary>
        /// Commits and saves settings like the Movement switch does, but leaves slider ranges as
        /// they are.
        /// </summary>
        private void ShowCameraPage()
        {
            settingsPage.StoreToConfig();
            AxisConfig.Save(axes);
            teachPage.Visible = false;
            settingsPage.Visible = false;
            cameraPage.Visible = true;
            cameraPage.BringToFront();
            StylePopupTab(movementTabButton, false);
            StylePopupTab(settingsTabButton, false);
            StylePopupTab(cameraTabButton, true);
            statusQueue.Text = "Camera";
        }

        /// <summary>
        /// Builds the table that ApplyPulseLine and ApplyPwmLine fill: five equal columns, a 24 px
        /// header row and six axis rows sharing the remaining height, plus a heading bar and a
        /// footer.
        /// </summary>
        private Panel BuildPulsePanel()
        {
            Panel host = new Panel();
            host.Dock = DockStyle.Fill;
            host.BackColor = Color.FromArgb(28, 36, 48);
            host.Padding = new Padding(8, 6, 8, 6);
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 48;
            Label note = new Label();
            note.Text = "Pulses, and PWM µs measured by the 407 on DIR";
            note.ForeColor = Color.FromArgb(200, 210, 220);
            note.Font = UiStyle.FaceBold;
            note.AutoSize = false;
            note.Location = new Point(4, 8);
            note.Size = new Size(430, 32);
            Button zero = MakeButton("M218", 440, 4, 100);
            zero.Click += (a, b) => robot.EnqueueLine("M218");
            Tip(zero, "Zero 743 pulse count and 407 timer on all axes. Also runs 100 ms after TIM1 idle following G28.");
            head.Controls.Add(note);
            head.Controls.Add(zero);
            pulseFoot = new Label();
            pulseFoot.Dock = DockStyle.Bottom;
            pulseFoot.Height = 32;
            pulseFoot.ForeColor = Color.FromArgb(180, 200, 160);
            pulseFoot.Font = UiStyle.Mono;
            pulseFoot.TextAlign = ContentAlignment.MiddleLeft;
            pulseFoot.Text = "waiting for >PC:";
            TableLayoutPanel grid = new TableLayoutPanel();
            grid.Dock = DockStyle.Fill;
            grid.ColumnCount = 5;
            grid.RowCount = 7;
            grid.BackColor = Color.FromArgb(28, 36, 48);
            for (int c = 0; c < 5; c++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            for (int r = 0; r < 6; r++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.6f));
            string[] headers = new string[]{"axis","743 pulses","407 CNT","err","PWM µs"};
            for (int c = 0; c < 5; c++)
            {
                Label h = PulseCell(headers[c], Color.FromArgb(160, 180, 200), UiStyle.Face);
                grid.Controls.Add(h, c, 0);
            }
            // Row order X to C must match the letters arrays in ApplyPulseLine and ApplyPwmLine,
            // since both address row r by the same index.
            string[] axis = new string[]{"X J1","Y J2","Z J3","A J4","B J5","C J6"};
            pulse743 = new Label[6];
            pulse407 = new Label[6];
            pulseErr = new Label[6];
            pulsePwm = new Label[6];
            for (int r = 0; r < 6; r++)
            {
                Label ax = PulseCell(axis[r], Color.FromArgb(200, 210, 220), UiStyle.FaceBold);
                pulse743[r] = PulseCell("—", Color.White, UiStyle.Mono);
                pulse407[r] = PulseCell("—", Color.White, UiStyle.Mono);
                pulseErr[r] = PulseCell("—", Color.FromArgb(120, 220, 140), UiStyle.FaceBold);
                pulsePwm[r] = PulseCell("—", Color.FromArgb(140, 190, 230), UiStyle.Mono);
                grid.Controls.Add(ax, 0, r + 1);
                grid.Controls.Add(pulse743[r], 1, r + 1);
                grid.Controls.Add(pulse407[r], 2, r + 1);
                grid.Controls.Add(pulseErr[r], 3, r + 1);
                grid.Controls.Add(pulsePwm[r], 4, r + 1);
            }
            host.Controls.Add(grid);
            host.Controls.Add(pulseFoot);
            // The grid is added first as the fill control; the footer then docks to the bottom and
            // the heading to the top.
            host.Controls.Add(head);
            return host;
        }

        private static Label PulseCell(string text, Color color, Font font)
        {
            Label l = new Label();
            l.Text = text;
            l.ForeColor = color;
            l.Font = font;
            l.Dock = DockStyle.Fill;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.AutoSize = false;
            return l;
        }

        /// <summary>
        /// Fills the pulse columns from a &gt;PC: line whose axis fields look like X=743/407/err.
        /// Example: X=1200/1198/2 shows 1200, 1198 and a green 2; an error of 5 or -5 turns red,
        /// because anything beyond ±4 is flagged.
        /// </summary>
        private void ApplyPulseLine(string line)
        {
            char[] letters = new char[] { 'X', 'Y', 'Z', 'A', 'B', 'C' };
            // Before the table exists nothing is updated or written.
            if (pulse743 == null)
                return;
            for (int a = 0; a < 6; a++)
            {
                string key = letters[a] + "=";
                // Fields may come in any order or be absent; an absent axis keeps its previous
                // values.
                int posn = line.IndexOf(key, StringComparison.Ordinal);
                if (posn < 0)
                    continue;
                posn += key.Length;
                // A field runs to the next space or to the end of the line.
                int end = line.IndexOf(' ', posn);
                if (end < 0)
                    end = line.Length;
                string tok = line.Substring(posn, end - posn);
                int first = tok.IndexOf('/');
                int second = tok.LastIndexOf('/');
                // Needs a non-empty first part and two separate slashes, so tokens such as '/5/6'
                // or '12/34' are skipped.
                if (first < 1 || second <= first)
                    continue;
                string[] parts = tok.Split('/');
                long left;
                long middle;
                long err;
                if (parts.Length >= 3 &&
                    long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out left) &&
                    long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out middle) &&
                    long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out err))
                {
                    pulse743[a].Text = left.ToString(CultureInfo.InvariantCulture);
                    pulse407[a].Text = middle.ToString(CultureInfo.InvariantCulture);
                    pulseErr[a].Text = err.ToString(CultureInfo.InvariantCulture);
                    if (err > 4 || err < -4)
                        pulseErr[a].ForeColor = Color.FromArgb(255, 90, 90);
                    else
                        pulseErr[a].ForeColor = Color.FromArgb(120, 220, 140);
                }
            }
            if (pulseFoot != null)
                pulseFoot.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
            try
            {
                // The latest line is mirrored to RoboSharpPulse.txt in the temp folder,
                // overwritten each time; write errors are ignored.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "RoboSharpPulse.txt"), line + Environment.NewLine);
            }
            catch
            {
            }
            // A line mentioning ZERO replaces the footer again, this time without the timestamp.
            if (pulseFoot != null && line.IndexOf("ZERO", StringComparison.OrdinalIgnoreCase) >= 0)
                pulseFoot.Text = line;
        }
        /// <summary>
        /// Fills the PWM column from a &gt;PW: line made of fields like X=1500. Example: X=1500
        /// shows 1500 in blue, X=3000 shows red because only 400 to 2600 counts as in range, and
        /// X=0 or a negative value puts the dash back.
        /// </summary>
        private void ApplyPwmLine(string line)
        {
            char[] letters = new char[] { 'X', 'Y', 'Z', 'A', 'B', 'C' };
            if (pulsePwm == null)
                return;
            for (int a = 0; a < 6; a++)
            {
                string key = letters[a] + "=";
                int posn = line.IndexOf(key, StringComparison.Ordinal);
                if (posn < 0)
                    continue;
                posn += key.Length;
                int end = posn;
                while (end < line.Length && line[end] != ' ')
                    end++;
                string tok = line.Substring(posn, end - posn);
                long us;
                if (long.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out us))
                {
                    if (us <= 0)
                    {
                        pulsePwm[a].Text = "—";
                        pulsePwm[a].ForeColor = Color.FromArgb(140, 190, 230);
                    }
                    else
                    {
                        pulsePwm[a].Text = us.ToString(CultureInfo.InvariantCulture);
                        if (us >= 400 && us <= 2600)
                            pulsePwm[a].ForeColor = Color.FromArgb(120, 200, 255);
                        else
                            pulsePwm[a].ForeColor = Color.FromArgb(255, 90, 90);
                        // A positive reading also overwrites that axis's error cell with 'pwm';
                        // the next >PC: line for the axis writes a number there again.
                        if (pulseErr != null)
                        {
                            pulseErr[a].Text = "pwm";
                            pulseErr[a].ForeColor = Color.FromArgb(120, 200, 255);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads one axis angle from a &gt;PO: line, where the tokens after 'PO:' are
        /// colon-separated and begin with the axis letter. Example: &gt;PO:B12.5:C-3 gives 12.5 for
        /// B and -3 for C.
        /// </summary>
        private void ApplyPoJoint(string line, char letter, JointSlider slider)
        {
            if (slider == null || string.IsNullOrEmpty(line))
                return;
            int start = line.IndexOf("PO:", StringComparison.Ordinal);
            if (start < 0)
                return;
            string body = line.Substring(start + 3);
            string[] parts = body.Split(':');
            foreach (string raw in parts)
            {
                string token = raw.Trim();
                // Only the first token that starts with the letter is used.
                if (token.Length < 2 || token[0] != letter)
                    continue;
                float deg;
                if (!float.TryParse(token.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out deg))
                    return;
                // The live marker always follows the board. The slider value follows only when no
                // playback runs and the user has not moved a slider in the last 900 ms.
                slider.SetLiveDeg(deg);
                if (playIndex >= 0 || posePlayIndex >= 0 || linePlayIndex >= 0)
                    return;
                if ((DateTime.UtcNow - lastUserMove).TotalMilliseconds < 900)
                    return;
                // applyingFeedback keeps this value change from being sent back as a G0.
                applyingFeedback = true;
                slider.ValueDeg = deg;
                applyingFeedback = false;
                return;
            }
        }

        /// <summary>
        /// Sends the settings page's M-codes and saves axes, refreshes slider ranges, then re-sends
        /// each servo axis the angle its slider shows.
        /// </summary>
        private void ApplySettingsAndServos()
        {
            SendAxisSettings();
            ApplyJointRanges();
            RecommandServos();
        }

        /// <summary>
        /// Sends only the servo-map lines, not the full M-code list. Ranges are applied even when
        /// disconnected, but then nothing is queued and the status bar says so.
        /// </summary>
        private void ApplyLiveMap()
        {
            string[] lines = settingsPage.ServoMapLines();
            ApplyJointRanges();
            if (!robot.IsOpen)
            {
                statusQueue.Text = "Axis map saved — connect Robot743 to send it";
                return;
            }
            for (int i = 0; i < lines.Length; i++)
                robot.EnqueueLine(lines[i]);
            RecommandServos();
            statusQueue.Text = "Axis map sent";
        }

        /// <summary>
        /// Copies each configured range onto its slider and sets the Shift fast-jog bounds: servo
        /// axes may jog across the whole slider range, other axes between 0 and their TravelDeg.
        /// Axes whose letter has no slider are skipped.
        /// </summary>
        private void ApplyJointRanges()
        {
            for (int i = 0; i < axes.Length; i++)
            {
                JointSlider slider = SliderFor(axes[i].Letter);
                if (slider == null)
                    continue;
                slider.SetRange(axes[i].SliderMinDeg, axes[i].SliderMaxDeg);
                if (axes[i].IsServo)
                {
                    slider.FastJogLowDeg = axes[i].SliderMinDeg;
                    slider.FastJogHighDeg = axes[i].SliderMaxDeg;
                    slider.SetJogTip(tips,
                        "Jog by the settings Jog step, through the full plus and minus servo range. " +
                        "Hold Shift for 10 times that step. Shift stays inside plus and minus half of Rot deg.");
                }
                else
                {
                    slider.FastJogLowDeg = 0;
                    slider.FastJogHighDeg = axes[i].TravelDeg;
                    slider.SetJogTip(tips,
                        "Jog by the settings Jog step. Hold Shift for 10 times that step. A Shift jog stops at 0 degrees and at the Rot deg travel limit.");
                }
            }
        }

        /// <summary>
        /// Queues M211 S0 and one G0 per servo axis to the angle its slider shows. Example: servo B
        /// at 30 degrees with feed 40 sends 'G0 B30 F40', since the 0.### format drops trailing
        /// zeros. Nothing is queued while the port is closed.
        /// </summary>
        private void RecommandServos()
        {
            if (!robot.IsOpen)
                return;
            float f = feed.ValueDeg;
            if (f < 1f)
                f = 1f;
            robot.EnqueueLine("M211 S0");
            // If Cartesian mode was selected, this also queues a second M211 S0 through
            // OnModeChanged.
            jointMode.Checked = true;
            for (int i = 0; i < axes.Length; i++)
            {
                if (!axes[i].IsServo)
                    continue;
                char letter = axes[i].Letter;
                robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                    "G0 {0}{1:0.###} F{2:0.###}", letter, ProgrammedDeg(letter), f));
            }
        }

        /// <summary>
        /// Linear search that returns the first axis with the letter, or null.
        /// </summary>
        private AxisConfig AxisByLetter(char letter)
        {
            for (int i = 0; i < axes.Length; i++)
            {
                if (axes[i].Letter == letter)
                    return axes[i];
            }
            return null;
        }

        /// <summary>
        /// Letters other than X, Y, Z, A, B and C give null, and callers skip those.
        /// </summary>
        private JointSlider SliderFor(char letter)
        {
            if (letter == 'X')
                return j1;
            if (letter == 'Y')
                return j2;
            if (letter == 'Z')
                return j3;
            if (letter == 'A')
                return j4;
            if (letter == 'B')
                return j5;
            if (letter == 'C')
                return j6;
            return null;
        }

        /// <summary>
        /// Moves a slider without sending anything. With applyingFeedback set, the joint senders
        /// and UpdateViewFromSliders return at once, so the view is redrawn explicitly after the
        /// flag is cleared.
        /// </summary>
        private void SetSliderQuiet(char letter, float deg)
        {
            JointSlider slider = SliderFor(letter);
            if (slider == null)
                return;
            applyingFeedback = true;
            slider.ValueDeg = deg;
            applyingFeedback = false;
            UpdateViewFromSliders();
        }

        /// <summary>
        /// A servo axis is not homed here: it gets 'G0 &lt;letter&gt;0' and its slider goes to 0.
        /// Any other axis, including an unknown letter, gets 'G28 S1 &lt;letter&gt;0', for example
        /// 'G28 S1 Y0', and its slider is set to that axis's HomeOffsetDeg.
        /// </summary>
        private void EnqueueAxisHome(char letter)
        {
            AxisConfig cfg = AxisByLetter(letter);
            if (cfg != null && cfg.IsServo)
            {
                robot.EnqueueLine("G0 " + letter + "0");
                SetSliderQuiet(letter, 0f);
                return;
            }
            robot.EnqueueLine("G28 S1 " + letter + "0");
            SetProgrammedToHomeOffset(letter);
        }

        /// <summary>
        /// Homes several axes with one G28 line for the non-servo ones. Example: 'XYZ' with no
        /// servos queues 'G28 S1 X0 Y0 Z0'; if Z were a servo, 'G0 Z0' would be queued first and
        /// the G28 would name only X and Y. When every letter is a servo no G28 is sent.
        /// </summary>
        private void EnqueueGroupHome(string letters)
        {
            StringBuilder steppers = new StringBuilder("G28 S1");
            int steps = 0;
            for (int i = 0; i < letters.Length; i++)
            {
                char letter = letters[i];
                AxisConfig cfg = AxisByLetter(letter);
                if (cfg != null && cfg.IsServo)
                {
                    robot.EnqueueLine("G0 " + letter + "0");
                    SetSliderQuiet(letter, 0f);
                    continue;
                }
                steppers.Append(' ');
                steppers.Append(letter);
                steppers.Append('0');
                steps++;
                SetProgrammedToHomeOffset(letter);
            }
            if (steps > 0)
                robot.EnqueueLine(steppers.ToString());
        }

        /// <summary>
        /// Queues every M-code the settings page builds from axes, then saves axes to the default
        /// file. It runs on connect and before each homing command.
        /// </summary>
        private void SendAxisSettings()
        {
            string[] map = settingsPage.BuildMcodes();
            for (int i = 0; i < map.Length; i++)
                robot.EnqueueLine(map[i]);
            AxisConfig.Save(axes);
        }

        /// <summary>
        /// After a yes from the user, sends the settings to RAM, then queues an M762 P666 S0 erase,
        /// a header record, and each settings M-code again inside an M762 P666 S1 record with a '*'
        /// in front. Example: an M-code line L is sent as 'M762 P666 S1;*L'. Each record is echoed
        /// to the log as SOAP TX.
        /// </summary>
        private void SaveAxisSettingsToFlash()
        {
            if (!robot.IsOpen)
            {
                statusQueue.Text = "Open COM14 first";
                return;
            }
            if (MessageBox.Show(
                "Write settings to 743 flash? They will load at power-up.",
                "Save to Flash",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            SendAxisSettings();
            Log("SOAP TX: M762 P666 S0  (erase collection)");
            robot.EnqueueLine("M762 P666 S0");
            Log("SOAP TX: ;RoboSharpControl settings");
            robot.EnqueueLine("M762 P666 S1;RoboSharpControl settings");
            string[] lines = settingsPage.BuildMcodes();
            for (int i = 0; i < lines.Length; i++)
            {
                string soap = "*" + lines[i];
                Log("SOAP TX: " + soap);
                robot.EnqueueLine("M762 P666 S1;" + soap);
            }
            Log("SOAP TX: " + lines.Length.ToString(CultureInfo.InvariantCulture) + " star records queued");
            statusQueue.Text = "Flash Motion Settings queued (M762 soap)";
        }

        /// <summary>
        /// Queues M761; the board's replies reach the log through OnRobotLine like any other line.
        /// </summary>
        private void DumpFlashToLog()
        {
            if (!robot.IsOpen)
            {
                statusQueue.Text = "Open COM14 first";
                return;
            }
            Log("SOAP RX: M761 dump ---");
            robot.EnqueueLine("M761");
            statusQueue.Text = "Flash>>Log (M761)";
        }

        /// <summary>
        /// Frees the serial port before the firmware window opens, as the log line in
        /// ReleasePortForFlash states.
        /// </summary>
        private void OpenRoboFlash(object sender, EventArgs e)
        {
            ReleasePortForFlash();
            RoboFlashMaster.FlashWindow.Show();
            statusQueue.Text = "RoboFlashMaster";
            Log("Opened RoboFlashMaster");
        }
        /// <summary>
        /// Stops all playback by clearing the three play indices and the timer, without sending an
        /// abort, then closes the port if it is open.
        /// </summary>
        private void ReleasePortForFlash()
        {
            if (playTimer != null)
                playTimer.Stop();
            playIndex = -1;
            posePlayIndex = -1;
            linePlayIndex = -1;
            if (!robot.IsOpen)
                return;
            robot.Close();
            connectButton.Text = "Connect";
            identLabel.Text = "Disconnected";
            statusLink.Text = "Link down";
            Log("COM closed so RoboFlashMaster can use the VCP");
        }

        /// <summary>
        /// After the file dialog and a confirmation, loads the file into axes and shows it on the
        /// settings page. Nothing is sent to the board here; Apply or Flash does that. The chosen
        /// path is remembered for the next dialog.
        /// </summary>
        private void OnLoadSettingsFile(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Settings (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.Title = "Load Settings from File";
            if (!string.IsNullOrEmpty(lastSettingsFile))
                dialog.FileName = lastSettingsFile;
            else
                dialog.InitialDirectory = Path.GetDirectoryName(AxisConfig.FilePath());
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            if (MessageBox.Show(this,
                "Load settings from this file into the Settings page?",
                "Load Settings from File",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            lastSettingsFile = dialog.FileName;
            settingsPage.SettingsFilePath = lastSettingsFile;
            AxisConfig.Load(axes, dialog.FileName);
            settingsPage.LoadFromConfig();
            ShowSettingsPage();
            statusQueue.Text = "Loaded " + Path.GetFileName(dialog.FileName);
        }

        /// <summary>
        /// Commits unsaved page edits into axes before writing, so the file matches what the page
        /// shows. The first save proposes axis.txt in the folder of the default configuration file.
        /// </summary>
        private void OnSaveSettingsFile(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Settings (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.Title = "Save Settings to File";
            dialog.DefaultExt = "txt";
            if (!string.IsNullOrEmpty(lastSettingsFile))
                dialog.FileName = lastSettingsFile;
            else
            {
                dialog.InitialDirectory = Path.GetDirectoryName(AxisConfig.FilePath());
                dialog.FileName = "axis.txt";
            }
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            settingsPage.StoreToConfig();
            lastSettingsFile = dialog.FileName;
            settingsPage.SettingsFilePath = lastSettingsFile;
            AxisConfig.Save(axes, dialog.FileName);
            statusQueue.Text = "Saved " + Path.GetFileName(dialog.FileName);
        }
        /// <summary>
        /// Rows start 600 px wide with a 2 px gap below; FitJointRows resizes them to the column
        /// later.
        /// </summary>
        private static void AddJointRow(FlowLayoutPanel column, Control row)
        {
            row.Dock = DockStyle.None;
            row.Margin = new Padding(0, 0, 0, 2);
            row.Width = 600;
            column.Controls.Add(row);
        }

        /// <summary>
        /// Gives every row the column's client width minus 4 px, minus the scrollbar width when it
        /// shows, but never less than 320. Example: a client width of 640 with a 17 px scrollbar
        /// gives 619.
        /// </summary>
        private static void FitJointRows(FlowLayoutPanel column)
        {
            if (column == null)
                return;
            int width = column.ClientSize.Width - 4;
            if (column.VerticalScroll.Visible)
                width -= SystemInformation.VerticalScrollBarWidth;
            if (width < 320)
                width = 320;
            for (int i = 0; i < column.Controls.Count; i++)
                column.Controls[i].Width = width;
        }

        /// <summary>
        /// size is the height for top or bottom docking and the width for any other dock style.
        /// </summary>
        private static Panel MakePanel(DockStyle dock, int size, Color color)
        {
            Panel p = new Panel();
            p.Dock = dock;
            p.BackColor = color;
            if (dock == DockStyle.Top || dock == DockStyle.Bottom)
                p.Height = size;
            else
                p.Width = size;
            return p;
        }
        private static Label Section(string text)
        {
            Label l = new Label();
            l.Text = text;
            l.Dock = DockStyle.Top;
            l.TextAlign = ContentAlignment.BottomLeft;
            l.Padding = new Padding(8, 0, 0, 0);
            l.Height = 32;
            l.Font = UiStyle.FaceBold;
            return l;
        }
        /// <summary>
        /// Every button is 40 px high at the given position and width.
        /// </summary>
        private static Button MakeButton(string text, int x, int y, int w)
        {
            Button b = new Button();
            b.Text = text;
            b.Location = new Point(x, y);
            b.Width = w;
            b.Height = 40;
            b.Font = UiStyle.Face;
            b.FlatStyle = FlatStyle.System;
            return b;
        }

        /// <summary>
        /// Does nothing before the tooltip object exists or for a null control.
        /// </summary>
        private void Tip(Control c, string text)
        {
            if (tips == null || c == null)
                return;
            tips.SetToolTip(c, text);
        }

        /// <summary>
        /// First jog tips: the joint sliders describe stops at 0 and at the travel limit, gripper
        /// and feed a Shift jog that stays inside the slider.
        /// </summary>
        private void InstallJointJogTips()
        {
            string move = "Jog by the settings Jog step. Hold Shift for 10 times that step. " +
                "A Shift jog stops at 0 degrees and at the Rot deg travel limit.";
            string range = "Jog by the settings Jog step. Hold Shift for 10 times that step. " +
                "A Shift jog stays inside this slider.";
            j1.SetJogTip(tips, move);
            j2.SetJogTip(tips, move);
            j3.SetJogTip(tips, move);
            j4.SetJogTip(tips, move);
            j5.SetJogTip(tips, move);
            j6.SetJogTip(tips, move);
            grip.SetJogTip(tips, range);
            feed.SetJogTip(tips, range);
        }

        /// <summary>
        /// Caps Lock switches the tooltips on and off; KeyPreview routes the key here from any
        /// focused control.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyCode == Keys.CapsLock)
                ApplyTipLock();
        }

        /// <summary>
        /// Caps Lock may change while another window has focus, so the tip state is read again on
        /// activation.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            ApplyTipLock();
        }
        /// <summary>
        /// Mirrors Caps Lock into tips.Active. On the change from off to on, with the form visible,
        /// the tip of the control under the pointer is shown at once.
        /// </summary>
        private void ApplyTipLock()
        {
            if (tips == null)
                return;
            bool on = Control.IsKeyLocked(Keys.CapsLock);
            tips.Active = on;
            if (on && !capsTips && Visible)
                ShowTipUnderPointer();
            capsTips = on;
        }
        /// <summary>
        /// Finds the innermost visible control under the cursor and shows its tip 24 px below the
        /// pointer for the normal pop time; a control without a tip shows nothing.
        /// </summary>
        private void ShowTipUnderPointer()
        {
            if (tips == null)
                return;
            Control under = DeepestControlAt(this, PointToClient(Cursor.Position));
            if (under == null)
                return;
            string text = tips.GetToolTip(under);
            if (string.IsNullOrEmpty(text))
                return;
            Point client = under.PointToClient(Cursor.Position);
            tips.Show(text, under, client.X, client.Y + 24, tips.AutoPopDelay);
        }
        /// <summary>
        /// Walks down through visible children, converting the point into each child's coordinates
        /// by way of screen coordinates, and returns the deepest control found; with no child at
        /// the point the parent itself is returned.
        /// </summary>
        private static Control DeepestControlAt(Control parent, Point clientPoint)
        {
            Control child = parent.GetChildAtPoint(clientPoint, GetChildAtPointSkip.Invisible);
            if (child == null)
                return parent;
            Point childPoint = child.PointToClient(parent.PointToScreen(clientPoint));
            return DeepestControlAt(child, childPoint);
        }
        /// <summary>
        /// Sizes the owner-drawn tip to the text wrapped at 520 px, plus 20 px width and 14 px
        /// height of padding, so OnTipDraw has room for the wrapped lines.
        /// </summary>
        private void OnTipPopup(object sender, PopupEventArgs e)
        {
            if (e.AssociatedControl == null)
                return;
            string text = tips.GetToolTip(e.AssociatedControl);
            if (string.IsNullOrEmpty(text))
                return;
            Size size = TextRenderer.MeasureText(text, UiStyle.Face,
                new Size(520, 0), TextFormatFlags.WordBreak);
            e.ToolTipSize = new Size(size.Width + 20, size.Height + 14);
        }
        /// <summary>
        /// Draws the standard background and border, then the text in a dark colour, word-wrapped,
        /// vertically centred and cut with an ellipsis if it still overflows.
        /// </summary>
        private void OnTipDraw(object sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();
            TextRenderer.DrawText(e.Graphics, e.ToolTipText, UiStyle.Face, e.Bounds,
                Color.FromArgb(16, 28, 40),
                TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter |
                TextFormatFlags.EndEllipsis);
        }
        /// <summary>
        /// Adds a label and a box for one Cartesian axis: label at x, box 28 px to its right, range
        /// -600 to 600 mm with one decimal. UpdateViewFromSliders clamps its values into this
        /// range.
        /// </summary>
        private static NumericUpDown MakeXyz(Control parent, string title, int x)
        {
            Label label = new Label();
            label.Text = title;
            label.Font = UiStyle.FaceBold;
            label.Location = new Point(x, 10);
            label.AutoSize = true;
            NumericUpDown box = new BigNumericUpDown();
            box.DecimalPlaces = 1;
            box.Minimum = -600;
            box.Maximum = 600;
            box.Increment = 1;
            box.Width = 90;
            box.Location = new Point(x + 28, 6);
            parent.Controls.Add(label);
            parent.Controls.Add(box);
            return box;
        }
        /// <summary>
        /// Dragging sends the joint at most every 150 ms, and the commit at the end of a drag
        /// always sends. Both stamp lastUserMove, so position reports leave the slider alone for
        /// the next 900 ms.
        /// </summary>
        private void HookSlider(JointSlider slider, char letter)
        {
            slider.ValueChanging += () =>
            {
                lastUserMove = DateTime.UtcNow;
                UpdateViewFromSliders();
                MaybeSendOneJoint(letter, false);
            };
            slider.ValueCommitted += () =>
            {
                lastUserMove = DateTime.UtcNow;
                UpdateViewFromSliders();
                MaybeSendOneJoint(letter, true);
            };
        }
        /// <summary>
        /// Rescans the ports each time the list opens and re-opens the list from a queued call
        /// after the rebuild. The flag stays set until that call runs, so a DropDown raised in
        /// between is ignored.
        /// </summary>
        private void OnPortDropDown(object sender, EventArgs e)
        {
            if (refreshingPorts)
                return;
            refreshingPorts = true;
            RefreshPorts();
            BeginInvoke(new System.Action(delegate
            {
                portBox.DroppedDown = true;
                refreshingPorts = false;
            }));
        }
        /// <summary>
        /// Keeps the current selection, or else the saved LastPort, if it is still listed;
        /// otherwise picks the port with the lowest PortChoice.Score. Example: with no earlier port
        /// and scores 5 then 2, the second wins. A name match sets bestScore to -1, which no later
        /// score can beat, and if nothing scores below 999 the first entry is chosen.
        /// </summary>
        private void RefreshPorts()
        {
            string old = null;
            PortChoice current = portBox.SelectedItem as PortChoice;
            if (current != null)
                old = current.PortName;
            if (string.IsNullOrEmpty(old))
                old = settings.LastPort;
            portBox.Items.Clear();
            List<PortChoice> list = PortChoice.List();
            int pick = 0;
            int bestScore = 999;
            for (int i = 0; i < list.Count; i++)
            {
                portBox.Items.Add(list[i]);
                if (string.Equals(list[i].PortName, old, StringComparison.OrdinalIgnoreCase))
                {
                    pick = i;
                    bestScore = -1;
                }
                else if (bestScore >= 0 && PortChoice.Score(list[i]) < bestScore)
                {
                    bestScore = PortChoice.Score(list[i]);
                    pick = i;
                }
            }
            if (portBox.Items.Count > 0)
                portBox.SelectedIndex = pick;
        }
        /// <summary>
        /// Runs once. Splitter positions need the real maximised sizes, because ApplyOneSplitter
        /// skips tiny containers and clamps to the current size. The port is then opened in
        /// automatic mode, which shows no dialogs.
        /// </summary>
        private void OnFirstShown(object sender, EventArgs e)
        {
            Shown -= OnFirstShown;
            WindowState = FormWindowState.Maximized;
            ApplySplitterDistances();
            RefreshPorts();
            TryOpenPort(true);
            if (sweepOnStart)
                ScheduleAngleSweep();
        }
        /// <summary>
        /// Case-insensitive exact match on any argument; a null array gives false.
        /// </summary>
        private static bool HasSweepArg(string[] args)
        {
            if (args == null)
                return false;
            for (int i = 0; i < args.Length; i++)
            {
                if (String.Compare(args[i], "--sweep-j6", StringComparison.OrdinalIgnoreCase) == 0)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Starts the camera sweep once, 2.5 s after the window shows. The one-shot timer stops and
        /// disposes itself in its first tick, switches to the camera page, starts video and awaits
        /// the sweep; a sweep exception is written to CloseLog.
        /// </summary>
        private void ScheduleAngleSweep()
        {
            System.Windows.Forms.Timer waitReady = new System.Windows.Forms.Timer();
            waitReady.Interval = 2500;
            waitReady.Tick += async delegate(object sender, EventArgs e)
            {
                waitReady.Stop();
                waitReady.Dispose();
                ShowCameraPage();
                cameraPage.StartVideo();
                try
                {
                    await cameraPage.RunSweepAsync();
                }
                catch (Exception ex)
                {
                    CloseLog.Write("angle sweep", ex);
                }
            };
            waitReady.Start();
        }
        /// <summary>
        /// Stores every splitter's distance as a comma list in the tree order of CollectSplitters.
        /// ApplySplitterDistances matches them back by position, so the list lines up only while
        /// the control tree keeps the same splitters in the same order.
        /// </summary>
        private void SaveSplitterDistances()
        {
            List<SplitContainer> found = new List<SplitContainer>();
            List<string> parts = new List<string>();
            CollectSplitters(this, found);
            for (int i = 0; i < found.Count; i++)
                parts.Add(found[i].SplitterDistance.ToString(CultureInfo.InvariantCulture));
            settings.SplitDistances = String.Join(",", parts.ToArray());
        }
        /// <summary>
        /// Extra saved numbers are ignored, missing ones leave splitters at their defaults, and an
        /// unparsable entry skips only its own splitter.
        /// </summary>
        private void ApplySplitterDistances()
        {
            List<SplitContainer> found = new List<SplitContainer>();
            CollectSplitters(this, found);
            if (string.IsNullOrEmpty(settings.SplitDistances))
                return;
            string[] parts = settings.SplitDistances.Split(',');
            for (int i = 0; i < found.Count; i++)
            {
                if (i >= parts.Length)
                    break;
                int value;
                if (Int32.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    ApplyOneSplitter(found[i], value);
            }
        }
        /// <summary>
        /// Clamps the distance between Panel1MinSize and the size left after the splitter bar and
        /// Panel2MinSize. Example: a vertical splitter 1000 px wide with an 8 px bar and
        /// Panel2MinSize 200 allows at most 792, so a saved 900 becomes 792.
        /// </summary>
        private static void ApplyOneSplitter(SplitContainer split, int distance)
        {
            // A container under 50 px in either direction is left alone.
            if (split == null || split.Width < 50 || split.Height < 50)
                return;
            int min1 = split.Panel1MinSize;
            int min2 = split.Panel2MinSize;
            int max;
            if (split.Orientation == Orientation.Vertical)
                max = split.Width - split.SplitterWidth - min2;
            else
                max = split.Height - split.SplitterWidth - min2;
            // When both panel minimums cannot fit, no distance is valid and nothing is set.
            if (max < min1)
                return;
            if (distance < min1)
                distance = min1;
            if (distance > max)
                distance = max;
            // If setting the distance still throws, the exception is swallowed and the splitter
            // keeps its position.
            try
            {
                split.SplitterDistance = distance;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Pre-order walk: a container is listed before any splitters nested inside it.
        /// </summary>
        private static void CollectSplitters(Control root, List<SplitContainer> found)
        {
            if (root == null)
                return;
            SplitContainer sc = root as SplitContainer;
            if (sc != null)
                found.Add(sc);
            for (int i = 0; i < root.Controls.Count; i++)
                CollectSplitters(root.Controls[i], found);
        }
        /// <summary>
        /// Toggles the link: an open port is closed and the labels reset, otherwise a manual open
        /// runs.
        /// </summary>
        private void OnConnectClick(object sender, EventArgs e)
        {
            if (robot.IsOpen)
            {
                robot.Close();
                connectButton.Text = "Connect";
                identLabel.Text = "Disconnected";
                statusLink.Text = "Link down";
                return;
            }
            TryOpenPort(false);
        }
        /// <summary>
        /// A manual open asks before using a port whose caption contains Robot407, or a port that
        /// PortChoice.IsCh340 accepts other than COM20. The automatic open shows no dialogs and
        /// skips Robot407 ports silently.
        /// </summary>
        private void TryOpenPort(bool autoStart)
        {
            PortChoice pick = portBox.SelectedItem as PortChoice;
            if (pick == null)
                return;
            if (!autoStart && pick.Caption.IndexOf("Robot407", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (MessageBox.Show(this,
                    "That looks like the F407 monitor VCP. Motion commands belong on Robot743 Com. Connect anyway?",
                    "RoboSharpControl", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }
            if (!autoStart && PortChoice.IsCh340(pick) && !string.Equals(pick.PortName, "COM20", StringComparison.OrdinalIgnoreCase))
            {
                if (MessageBox.Show(this,
                    "That CH340 is not COM20 (MEG UART to the 743). Connect anyway?",
                    "RoboSharpControl", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }
            if (autoStart && pick.Caption.IndexOf("Robot407", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            try
            {
                robot.Open(pick.PortName);
                connectButton.Text = "Disconnect";
                // Only a successful open is remembered as LastPort, and settings are saved at
                // once.
                settings.LastPort = pick.PortName;
                settings.Save();
                statusLink.Text = "Link " + pick.Caption;
                // Each new connection receives the full axis settings.
                SendAxisSettings();
            }
            catch (Exception ex)
            {
                // The label reads 'Auto-connect failed' for manual failures too; only manual ones
                // also show the exception message.
                identLabel.Text = "Auto-connect failed";
                statusLink.Text = "Link down";
                if (!autoStart)
                    MessageBox.Show(this, ex.Message, "Serial");
            }
        }
        /// <summary>
        /// Runs on each switch between the two radio buttons and queues the matching M211 word.
        /// </summary>
        private void OnModeChanged(object sender, EventArgs e)
        {
            if (jointMode.Checked)
                robot.EnqueueLine("M211 S0");
            else
                robot.EnqueueLine("M211 S1");
        }

        private float GetJogStep()
        {
            return settingsPage.JogStepDeg;
        }
        /// <summary>
        /// Sends the current axis settings, switches to joint mode and homes X, Y and Z together as
        /// one group.
        /// </summary>
        private void OnHome(object sender, EventArgs e)
        {
            SendAxisSettings();
            robot.EnqueueLine("M211 S0");
            EnqueueGroupHome("XYZ");
            jointMode.Checked = true;
        }

        /// <summary>
        /// Same preparation as OnHome for a single axis; the log line tells a servo move to 0 apart
        /// from homing.
        /// </summary>
        private void OnHomeAxis(char letter)
        {
            SendAxisSettings();
            robot.EnqueueLine("M211 S0");
            jointMode.Checked = true;
            AxisConfig cfg = AxisByLetter(letter);
            EnqueueAxisHome(letter);
            if (cfg != null && cfg.IsServo)
                Log("HOME " + letter + " servo 0 deg");
            else
                Log("HOME " + letter);
        }

        /// <summary>
        /// Queues shoulder, elbow and base homing as three separate commands in that order, then
        /// the ERECT move. Nothing is queued while the port is closed.
        /// </summary>
        private void OnHome231Erect(object sender, EventArgs e)
        {
            if (!robot.IsOpen)
            {
                Log("H2>H3>H1>ERECT: not connected");
                return;
            }
            SendAxisSettings();
            robot.EnqueueLine("M211 S0");
            jointMode.Checked = true;
            EnqueueAxisHome('Y');
            EnqueueAxisHome('Z');
            EnqueueAxisHome('X');
            OnGoVertical();
            Log("H2>H3>H1>ERECT queued");
        }

        /// <summary>
        /// 0 when no axis has the letter.
        /// </summary>
        private float HomeOffsetOf(char letter)
        {
            for (int i = 0; i < axes.Length; i++)
            {
                if (axes[i].Letter == letter)
                    return axes[i].HomeOffsetDeg;
            }
            return 0f;
        }

        /// <summary>
        /// Returns the angle unchanged, so joint words sent to the board equal the slider angles.
        /// </summary>
        private float JointWordFromMachine(char letter, float workDeg)
        {
            return workDeg;
        }

        /// <summary>
        /// Puts the slider at the axis's home offset without sending.
        /// </summary>
        private void SetProgrammedToHomeOffset(char letter)
        {
            SetSliderQuiet(letter, HomeOffsetOf(letter));
        }

        /// <summary>
        /// Moves one axis with a G0 instead of a homing cycle. Feed is the axis's VelocityDegPerSec
        /// when at least 1, else RapidFeed. Servo axes first resend the servo map and then go to
        /// NegativeLimitDeg; other axes go to their home offset. Example: a non-servo Y with offset
        /// 15 and velocity 30 sends 'G0 Y15 F30'.
        /// </summary>
        private void OnRapidHome(char letter)
        {
            AxisConfig cfg = AxisByLetter(letter);
            float rf = RapidFeed();
            if (cfg != null && cfg.VelocityDegPerSec >= 1f)
                rf = cfg.VelocityDegPerSec;
            if (cfg != null && cfg.IsServo)
            {
                string[] map = settingsPage.ServoMapLines();
                for (int i = 0; i < map.Length; i++)
                    robot.EnqueueLine(map[i]);
                float deg = cfg.NegativeLimitDeg();
                robot.EnqueueLine("M211 S0");
                robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                    "G0 {0}{1:0.###} F{2:0.###}", letter, deg, rf));
                jointMode.Checked = true;
                SetSliderQuiet(letter, deg);
                // The log text depends on DirInvert.
                if (cfg.DirInvert == 0)
                    Log("G0 H " + letter + " servo 500 us");
                else
                    Log("G0 H " + letter + " servo 2500 us");
                return;
            }
            robot.EnqueueLine("M211 S0");
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                "G0 {0}{1:0.###} F{2:0.###}",
                letter, JointWordFromMachine(letter, HomeOffsetOf(letter)), rf));
            jointMode.Checked = true;
            SetProgrammedToHomeOffset(letter);
            Log("G0 HOME " + letter);
        }

        /// <summary>
        /// Commits page edits so the offsets are current, then sends one G0 per axis at the
        /// RapidFeed rate: servos to 0, others to their home offset. Example: offsets 0 for X and
        /// 15 for Y with a first-axis velocity of 30 send 'G0 X0 F30' then 'G0 Y15 F30'.
        /// </summary>
        private void OnGoHomeAll()
        {
            float rf = RapidFeed();
            settingsPage.StoreToConfig();
            robot.EnqueueLine("M211 S0");
            for (int i = 0; i < axes.Length; i++)
            {
                float deg = axes[i].IsServo ? 0f : axes[i].HomeOffsetDeg;
                robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                    "G0 {0}{1:0.###} F{2:0.###}", axes[i].Letter, deg, rf));
                if (axes[i].IsServo)
                    SetSliderQuiet(axes[i].Letter, 0f);
                else
                    SetProgrammedToHomeOffset(axes[i].Letter);
            }
            jointMode.Checked = true;
            Log("G0 HOME ALL");
        }

        /// <summary>
        /// ERECT targets: 90 degrees for Y, 0 for every other letter.
        /// </summary>
        private static float ErectWorldDeg(char letter)
        {
            if (letter == 'Y')
                return 90f;
            return 0f;
        }

        /// <summary>
        /// Sends one absolute G0 naming every axis at F40. Example with axes X, Y, Z, A, B, C: 'G0
        /// X0 Y90 Z0 A0 B0 C0 F40'. The targets are then copied into j1 to j6 by array position,
        /// which matches the letters only while axes is ordered X, Y, Z, A, B, C.
        /// </summary>
        private void OnGoVertical()
        {
            settingsPage.StoreToConfig();
            float feedRate = 40f;
            StringBuilder cmd = new StringBuilder("G0");
            float[] prog = new float[6];
            robot.EnqueueLine("G90");
            robot.EnqueueLine("M211 S0");
            for (int i = 0; i < axes.Length; i++)
            {
                float world = ErectWorldDeg(axes[i].Letter);
                prog[i] = world;
                cmd.Append(' ');
                cmd.Append(axes[i].Letter);
                cmd.Append(JointWordFromMachine(axes[i].Letter, world).ToString("0.###", CultureInfo.InvariantCulture));
            }
            cmd.Append(" F");
            cmd.Append(feedRate.ToString("0.###", CultureInfo.InvariantCulture));
            robot.EnqueueLine(cmd.ToString());
            jointMode.Checked = true;
            applyingFeedback = true;
            j1.ValueDeg = prog[0];
            j2.ValueDeg = prog[1];
            j3.ValueDeg = prog[2];
            j4.ValueDeg = prog[3];
            j5.ValueDeg = prog[4];
            j6.ValueDeg = prog[5];
            applyingFeedback = false;
            UpdateViewFromSliders();
            Log("ERECT F40");
        }

        /// <summary>
        /// Velocity of the first configured axis, raised to at least 1.
        /// </summary>
        private float RapidFeed()
        {
            float v = axes[0].VelocityDegPerSec;
            if (v < 1f)
                v = 1f;
            return v;
        }
        /// <summary>
        /// Jogs one axis by JogStepDeg times direction at the feed slider rate. X, Y, Z and A move
        /// their slider and send an absolute G0 to its new value; example: J1 at 10 with a -2 step
        /// and feed 40 sends 'G0 X8.000 F40.000'. Any other letter is sent as a relative move
        /// between G91 and G90, and its slider only follows later board reports.
        /// </summary>
        private void OnJogAxis(char letter, int direction)
        {
            float step = settingsPage.JogStepDeg * direction;
            float f = feed.ValueDeg;
            jointMode.Checked = true;
            robot.EnqueueLine("M211 S0");
            if (f < 1f)
                f = 1f;
            // The slider moves under applyingFeedback, so HookSlider does not send a G0 of its own
            // as well.
            applyingFeedback = true;
            if (letter == 'X')
                j1.ValueDeg = j1.ValueDeg + step;
            else if (letter == 'Y')
                j2.ValueDeg = j2.ValueDeg + step;
            else if (letter == 'Z')
                j3.ValueDeg = j3.ValueDeg + step;
            else if (letter == 'A')
                j4.ValueDeg = j4.ValueDeg + step;
            else
            {
                applyingFeedback = false;
                robot.EnqueueLine("G91");
                robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                    "G0 {0}{1:0.000} F{2:0.000}", letter, step, f));
                robot.EnqueueLine("G90");
                lastUserMove = DateTime.UtcNow;
                UpdateViewFromSliders();
                return;
            }
            applyingFeedback = false;
            float programmed = ProgrammedDeg(letter);
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                "G0 {0}{1:0.000} F{2:0.000}", letter,
                JointWordFromMachine(letter, programmed), f));
            lastUserMove = DateTime.UtcNow;
            UpdateViewFromSliders();
        }
        /// <summary>
        /// Slider angle for a letter, or 0 for an unknown letter.
        /// </summary>
        private float ProgrammedDeg(char letter)
        {
            if (letter == 'X')
                return j1.ValueDeg;
            if (letter == 'Y')
                return j2.ValueDeg;
            if (letter == 'Z')
                return j3.ValueDeg;
            if (letter == 'A')
                return j4.ValueDeg;
            if (letter == 'B')
                return j5.ValueDeg;
            if (letter == 'C')
                return j6.ValueDeg;
            return 0f;
        }
        /// <summary>
        /// Stops point play and the G-code run; each stop calls robot.Abort, so abort is requested
        /// twice.
        /// </summary>
        private void OnEstop(object sender, EventArgs e)
        {
            StopPosePlay(true);
            StopGcodePlay(true);
        }
        /// <summary>
        /// Only J1–J4 and the gripper enter the kinematic pose; J5 and J6 affect neither the view
        /// nor the XYZ boxes.
        /// </summary>
        private ArmKinematics.Pose CurrentPose()
        {
            ArmKinematics.Pose pose;
            pose.J1Deg = j1.ValueDeg;
            pose.J2Deg = j2.ValueDeg;
            pose.J3Deg = j3.ValueDeg;
            pose.J4Deg = j4.ValueDeg;
            pose.Grip = grip.ValueDeg;
            return pose;
        }
        /// <summary>
        /// Shows the slider pose in the 3D view and fills the XYZ boxes with the wrist position
        /// from forward kinematics. A focused box is skipped so its typed value is not overwritten.
        /// </summary>
        private void UpdateViewFromSliders()
        {
            if (applyingFeedback)
                return;
            ArmKinematics.Pose pose = CurrentPose();
            view.Pose = pose;
            ArmKinematics.StickFigure fig = ArmKinematics.Forward(pose);
            if (!cartX.Focused)
                cartX.Value = ClampDec((decimal)fig.Wrist.X, cartX);
            if (!cartY.Focused)
                cartY.Value = ClampDec((decimal)fig.Wrist.Y, cartY);
            if (!cartZ.Focused)
                cartZ.Value = ClampDec((decimal)fig.Wrist.Z, cartZ);
        }
        /// <summary>
        /// Clamps to the box limits, otherwise rounds to one decimal. Example: 612.3 becomes 600,
        /// and 123.46 becomes 123.5.
        /// </summary>
        private static decimal ClampDec(decimal v, NumericUpDown box)
        {
            if (v < box.Minimum)
                return box.Minimum;
            if (v > box.Maximum)
                return box.Maximum;
            return Math.Round(v, 1);
        }
        private void MaybeSendJoints(bool force)
        {
            if (applyingFeedback)
                return;
            if (!robot.IsOpen)
                return;
            if (!jointMode.Checked && !force)
                return;
            if (!force && (DateTime.UtcNow - lastJointSend).TotalMilliseconds < 150)
                return;
            lastJointSend = DateTime.UtcNow;
            SendCurrent();
        }
        /// <summary>
        /// In joint mode a drag sends at most one G0 per 150 ms and a commit always sends; in
        /// Cartesian mode only commits send. Example: drag events at 0, 60, 120 and 170 ms send at
        /// 0 and 170. Each send queues M211 S0 and a single-axis G0 at the feed rate.
        /// </summary>
        private void MaybeSendOneJoint(char letter, bool force)
        {
            if (applyingFeedback)
                return;
            if (!robot.IsOpen)
                return;
            if (!jointMode.Checked && !force)
                return;
            if (!force && (DateTime.UtcNow - lastJointSend).TotalMilliseconds < 150)
                return;
            lastJointSend = DateTime.UtcNow;
            float f = feed.ValueDeg;
            if (f < 1f)
                f = 1f;
            float programmed = ProgrammedDeg(letter);
            robot.EnqueueLine("M211 S0");
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                "G0 {0}{1:0.000} F{2:0.000}", letter,
                JointWordFromMachine(letter, programmed), f));
        }
        /// <summary>
        /// Joint mode sends one G0 with J1–J4 as the X, Y, Z and A words; Cartesian mode sends one
        /// G0 with the XYZ box values in millimetres. Feed is the slider value, at least 1.
        /// </summary>
        private void SendCurrent()
        {
            ArmKinematics.Pose pose = CurrentPose();
            float f = feed.ValueDeg;
            if (f < 1f)
                f = 1f;
            if (jointMode.Checked)
            {
                robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                    "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} A{3:0.000} F{4:0.000}",
                    JointWordFromMachine('X', pose.J1Deg),
                    JointWordFromMachine('Y', pose.J2Deg),
                    JointWordFromMachine('Z', pose.J3Deg),
                    JointWordFromMachine('A', pose.J4Deg),
                    f));
                return;
            }
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} F{3:0.000}",
                (float)cartX.Value, (float)cartY.Value, (float)cartZ.Value, f));
        }
        /// <summary>
        /// Sends the XYZ target in Cartesian mode, then solves inverse kinematics from the current
        /// pose to move J1–J3 in the view while J4 keeps its value. When no solution is found the
        /// move has still been sent, and the log shows 'IK unreachable'.
        /// </summary>
        private void OnGoXyz(object sender, EventArgs e)
        {
            // When joint mode was active, checking cartMode already queues M211 S1 through
            // OnModeChanged, so the word goes out twice.
            cartMode.Checked = true;
            robot.EnqueueLine("M211 S1");
            SendCurrent();
            ArmKinematics.Pose guess = CurrentPose();
            ArmKinematics.Pose joints;
            if (ArmKinematics.Inverse((float)cartX.Value, (float)cartY.Value, (float)cartZ.Value, guess, out joints))
            {
                applyingFeedback = true;
                j1.ValueDeg = joints.J1Deg;
                j2.ValueDeg = joints.J2Deg;
                j3.ValueDeg = joints.J3Deg;
                applyingFeedback = false;
                view.Pose = CurrentPose();
            }
            else
                Log("IK unreachable");
        }
        /// <summary>
        /// Syncs first so the name counts points edited by hand. Example: with two points in the
        /// editor, the new line is named P3 and carries the slider angles, gripper and feed. A line
        /// break is added first if the text does not end with one.
        /// </summary>
        private void OnSavePose(object sender, EventArgs e)
        {
            SyncSequenceFromBox();
            NamedPose item;
            item.Name = "P" + (sequence.Count + 1).ToString();
            item.Pose = CurrentPose();
            item.Feed = feed.ValueDeg;
            if (poseBox.TextLength > 0 && !poseBox.Text.EndsWith("\n"))
                poseBox.AppendText(Environment.NewLine);
            poseBox.AppendText(FormatPoseLine(item) + Environment.NewLine);
            SyncSequenceFromBox();
            SaveSequence();
        }
        /// <summary>
        /// Appends a straight-line G-code block between two chosen points, or logs a hint when
        /// there are fewer than two.
        /// </summary>
        private void OnAppendLineFromPoses(object sender, EventArgs e)
        {
            NamedPose poseA;
            NamedPose poseB;
            if (!TryPickLinePoses(out poseA, out poseB))
            {
                Log("Line A→B: save or select two poses");
                return;
            }
            AppendStraightLineGcode(poseA, poseB);
        }
        /// <summary>
        /// Exactly two selected point lines are used in editor order; any other selection falls
        /// back to the last two points of the list. False is returned only when fewer than two
        /// points exist.
        /// </summary>
        private bool TryPickLinePoses(out NamedPose poseA, out NamedPose poseB)
        {
            int[] order = SelectedPoseOrder();
            poseA = new NamedPose();
            poseB = new NamedPose();
            if (order.Length == 2)
            {
                poseA = sequence[order[0]];
                poseB = sequence[order[1]];
                return true;
            }
            if (sequence.Count < 2)
                return false;
            poseA = sequence[sequence.Count - 2];
            poseB = sequence[sequence.Count - 1];
            return true;
        }
        /// <summary>
        /// Ignored during colouring, whose selection moves are not the user's, and when the box is
        /// unfocused with an empty selection, so a focus change does not wipe the mark.
        /// </summary>
        private void RememberPoseMark()
        {
            if (poseBox == null || poseColoring)
                return;
            if (!poseBox.Focused && poseBox.SelectionLength < 1)
                return;
            poseMarkStart = poseBox.SelectionStart;
            poseMarkLen = poseBox.SelectionLength;
        }
        /// <summary>
        /// Turns the editor selection into point indices, counting only lines that TryParsePoseLine
        /// accepts. Example: with lines ';note', 'P1 …', 'P2 …', 'P3 …', a selection over the P1
        /// and P2 lines gives 0 and 1.
        /// </summary>
        private int[] SelectedPoseOrder()
        {
            List<int> order = new List<int>();
            SyncSequenceFromBox();
            if (poseBox.TextLength < 1)
                return order.ToArray();
            int sel = poseBox.SelectionStart;
            int len = poseBox.SelectionLength;
            // An empty selection falls back to the remembered mark, since clicking a button moves
            // focus and may collapse it.
            if (len < 1 && poseMarkLen > 0)
            {
                sel = poseMarkStart;
                len = poseMarkLen;
            }
            int lineA = poseBox.GetLineFromCharIndex(sel);
            // Using len - 1 keeps a selection that ends just after a line break from reaching into
            // the following line.
            int lineB = poseBox.GetLineFromCharIndex(sel + Math.Max(len - 1, 0));
            if (lineB < lineA)
                lineB = lineA;
            string[] lines = poseBox.Lines;
            int index = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                NamedPose item;
                if (!TryParsePoseLine(lines[i], out item))
                    continue;
                index++;
                if (i < lineA || i > lineB)
                    continue;
                order.Add(index);
            }
            return order.ToArray();
        }
        /// <summary>
        /// Appends a Cartesian block from point A's wrist to point B's, with M0 after each move,
        /// between M211 S1 and M211 S0. Example: wrists at (0, 250, 0) and (80, 250, 0) give a
        /// header saying 'len 80.0 mm' and one G0 to each point at the feed slider rate.
        /// </summary>
        private void AppendStraightLineGcode(NamedPose poseA, NamedPose poseB)
        {
            ArmKinematics.StickFigure figA = ArmKinematics.Forward(poseA.Pose);
            ArmKinematics.StickFigure figB = ArmKinematics.Forward(poseB.Pose);
            ArmKinematics.Point3 a = figA.Wrist;
            ArmKinematics.Point3 b = figB.Wrist;
            float f = feed.ValueDeg;
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            StringBuilder block = new StringBuilder();
            if (f < 1f)
                f = 1f;
            if (gcodeBox.TextLength > 0 && !gcodeBox.Text.EndsWith("\n"))
                block.AppendLine();
            block.Append("; straight line ");
            block.Append(poseA.Name);
            block.Append(" -> ");
            block.Append(poseB.Name);
            block.Append("  len ");
            block.Append(len.ToString("0.0", CultureInfo.InvariantCulture));
            block.AppendLine(" mm (forearm end)");
            block.AppendLine("M211 S1");
            block.AppendLine("G90");
            block.AppendLine(FormatCartG0(a, f));
            block.AppendLine("M0");
            block.AppendLine(FormatCartG0(b, f));
            block.AppendLine("M0");
            block.AppendLine("M211 S0");
            gcodeBox.AppendText(block.ToString());
            // EnsureM0AfterMoves rewrites the whole editor and adds M0 after any earlier move that
            // lacks one.
            EnsureM0AfterMoves();
            gcodeBox.SelectionStart = gcodeBox.TextLength;
            gcodeBox.ScrollToCaret();
            // The editor is autosaved after every append.
            SaveGcode();
            Log("Line A→B appended " + poseA.Name + " -> " + poseB.Name +
                "  " + len.ToString("0.0", CultureInfo.InvariantCulture) + " mm");
        }
        private static string FormatCartG0(ArmKinematics.Point3 mm, float feedRate)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} F{3:0.000}",
                mm.X, mm.Y, mm.Z, feedRate);
        }
        /// <summary>
        /// Same as FormatCartG0 with S1 at the end of the move, used where no M211 line precedes
        /// it.
        /// </summary>
        private static string FormatCartG0S1(ArmKinematics.Point3 mm, float feedRate)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} F{3:0.000} S1",
                mm.X, mm.Y, mm.Z, feedRate);
        }
        /// <summary>
        /// Appends G90, an S1 Cartesian G0 to the wrist of the first selected point, and M0. Feed
        /// falls back from the point's F to the feed slider and then to 1.
        /// </summary>
        private void OnPointToGcode(object sender, EventArgs e)
        {
            int[] order = SelectedPoseOrder();
            if (order.Length < 1)
            {
                Log("P>Gcode: click a point line first");
                return;
            }
            NamedPose item = sequence[order[0]];
            ArmKinematics.StickFigure fig = ArmKinematics.Forward(item.Pose);
            ArmKinematics.Point3 mm = fig.Wrist;
            float f = item.Feed;
            if (f < 1f)
                f = feed.ValueDeg;
            if (f < 1f)
                f = 1f;
            StringBuilder block = new StringBuilder();
            if (gcodeBox.TextLength > 0 && !gcodeBox.Text.EndsWith("\n"))
                block.AppendLine();
            block.Append("; ");
            block.Append(item.Name);
            block.AppendLine(" Cartesian mm (G0 S1, no M211)");
            block.AppendLine("G90");
            block.AppendLine(FormatCartG0S1(mm, f));
            block.AppendLine("M0");
            gcodeBox.AppendText(block.ToString());
            EnsureM0AfterMoves();
            gcodeBox.SelectionStart = gcodeBox.TextLength;
            gcodeBox.ScrollToCaret();
            SaveGcode();
            Log("P>Gcode " + item.Name + "  XYZ " +
                mm.X.ToString("0.0", CultureInfo.InvariantCulture) + " " +
                mm.Y.ToString("0.0", CultureInfo.InvariantCulture) + " " +
                mm.Z.ToString("0.0", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Deletes every text line touched by the live selection, not the remembered mark, comment
        /// lines included. A final empty line is dropped so repeated deletes add no blank lines;
        /// the rest is rebuilt with line breaks, resynced and saved.
        /// </summary>
        private void OnDeletePose(object sender, EventArgs e)
        {
            if (poseBox.TextLength < 1)
                return;
            int lineA = poseBox.GetLineFromCharIndex(poseBox.SelectionStart);
            int lineB = poseBox.GetLineFromCharIndex(poseBox.SelectionStart + Math.Max(poseBox.SelectionLength - 1, 0));
            if (lineB < lineA)
                lineB = lineA;
            string[] lines = poseBox.Lines;
            System.Text.StringBuilder fresh = new System.Text.StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                if (i >= lineA && i <= lineB)
                    continue;
                if (i == lines.Length - 1 && lines[i].Length == 0)
                    break;
                fresh.AppendLine(lines[i]);
            }
            poseBox.Text = fresh.ToString();
            SyncSequenceFromBox();
            SaveSequence();
        }
        private void OnGoPoint(object sender, EventArgs e)
        {
            if (SelectedPoseOrder().Length < 1)
            {
                Log(">>Point: click a point line first");
                return;
            }
            ApplySelectedPose(true);
        }

        /// <summary>
        /// Uses the first selected point.
        /// </summary>
        private void ApplySelectedPose(bool send)
        {
            int[] order = SelectedPoseOrder();
            if (order.Length < 1)
                return;
            GoToPoseIndex(order[0], send);
        }

        /// <summary>
        /// An out-of-range index does nothing. Otherwise J1–J4, gripper and feed are set quietly
        /// from the point, the view is redrawn and the move is optionally sent; J5 and J6 keep
        /// their values.
        /// </summary>
        private void GoToPoseIndex(int idx, bool send)
        {
            if (idx < 0 || idx >= sequence.Count)
                return;
            NamedPose item = sequence[idx];
            applyingFeedback = true;
            j1.ValueDeg = item.Pose.J1Deg;
            j2.ValueDeg = item.Pose.J2Deg;
            j3.ValueDeg = item.Pose.J3Deg;
            j4.ValueDeg = item.Pose.J4Deg;
            grip.ValueDeg = item.Pose.Grip;
            feed.ValueDeg = item.Feed;
            applyingFeedback = false;
            UpdateViewFromSliders();
            if (send)
                SendAbsJointG0(item);
        }

        /// <summary>
        /// Queues G90, M211 S0 and one absolute joint G0 to the point. Feed falls back from the
        /// point's F to the slider and then to 1. Example: P2 at 10, 20, 30, 0 with F40 sends 'G0
        /// X10.000 Y20.000 Z30.000 A0.000 F40.000'.
        /// </summary>
        private void SendAbsJointG0(NamedPose item)
        {
            float f = item.Feed;
            if (f < 1f)
                f = feed.ValueDeg;
            if (f < 1f)
                f = 1f;
            jointMode.Checked = true;
            string cmd = string.Format(CultureInfo.InvariantCulture,
                "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} A{3:0.000} F{4:0.000}",
                JointWordFromMachine('X', item.Pose.J1Deg),
                JointWordFromMachine('Y', item.Pose.J2Deg),
                JointWordFromMachine('Z', item.Pose.J3Deg),
                JointWordFromMachine('A', item.Pose.J4Deg),
                f);
            robot.EnqueueLine("G90");
            robot.EnqueueLine("M211 S0");
            robot.EnqueueLine(cmd);
            Log(">>Point queued " + item.Name +
                "  Qhost=" + robot.QueuedCount.ToString(CultureInfo.InvariantCulture) +
                "  J1=" + item.Pose.J1Deg.ToString("0.0", CultureInfo.InvariantCulture) +
                " J2=" + item.Pose.J2Deg.ToString("0.0", CultureInfo.InvariantCulture) +
                " J3=" + item.Pose.J3Deg.ToString("0.0", CultureInfo.InvariantCulture) +
                " J4=" + item.Pose.J4Deg.ToString("0.0", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// One selected point is paired with the next point in the list; two or more use the first
        /// two. A single selection on the last point has no partner and only logs a hint.
        /// </summary>
        private void OnGoPointLine(object sender, EventArgs e)
        {
            if (!robot.IsOpen)
            {
                Log(">>Line: not connected");
                return;
            }
            int[] order = SelectedPoseOrder();
            int index = -1;
            int nextIndex = -1;
            if (order.Length >= 2)
            {
                index = order[0];
                nextIndex = order[1];
            }
            else if (order.Length == 1 && order[0] + 1 < sequence.Count)
            {
                index = order[0];
                nextIndex = order[0] + 1;
            }
            if (index < 0 || nextIndex < 0 || index >= sequence.Count || nextIndex >= sequence.Count)
            {
                Log(">>Line: highlight P1 and P2 (two point lines), or click P1 then >>Line");
                return;
            }
            NamedPose from = sequence[index];
            NamedPose to = sequence[nextIndex];
            Log(">>Line pick " + from.Name + " -> " + to.Name +
                "  (sel=" + order.Length.ToString(CultureInfo.InvariantCulture) + " lines, idx " +
                index.ToString(CultureInfo.InvariantCulture) + "+" +
                nextIndex.ToString(CultureInfo.InvariantCulture) + ")");
            // Sliders jump to A without sending; StartJointLinePlay sends the moves.
            GoToPoseIndex(index, false);
            StartJointLinePlay(from, to);
        }

        /// <summary>
        /// Moves to A with a joint G0, then to B's wrist with one Cartesian G0 ending in S1. Feed
        /// comes from A's F, else the slider, else 40. Running playback is stopped first without an
        /// abort, and the sliders are set to B for the view. Example: wrists 80 mm apart log '80.0
        /// mm wrist'.
        /// </summary>
        private void StartJointLinePlay(NamedPose poseA, NamedPose poseB)
        {
            float f = poseA.Feed;
            if (f < 1f)
                f = feed.ValueDeg;
            if (f < 1f)
                f = 40f;
            StopPosePlay(false);
            StopGcodePlay(false);
            StopLinePlay(false);
            jointMode.Checked = true;
            robot.EnqueueLine("G90");
            robot.EnqueueLine("M211 S0");
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture,
                "G0 X{0:0.000} Y{1:0.000} Z{2:0.000} A{3:0.000} F{4:0.000}",
                JointWordFromMachine('X', poseA.Pose.J1Deg),
                JointWordFromMachine('Y', poseA.Pose.J2Deg),
                JointWordFromMachine('Z', poseA.Pose.J3Deg),
                JointWordFromMachine('A', poseA.Pose.J4Deg),
                f));
            ArmKinematics.StickFigure figA = ArmKinematics.Forward(poseA.Pose);
            ArmKinematics.StickFigure figB = ArmKinematics.Forward(poseB.Pose);
            float dx = figB.Wrist.X - figA.Wrist.X;
            float dy = figB.Wrist.Y - figA.Wrist.Y;
            float dz = figB.Wrist.Z - figA.Wrist.Z;
            float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            robot.EnqueueLine(FormatCartG0S1(figB.Wrist, f));
            applyingFeedback = true;
            j1.ValueDeg = poseB.Pose.J1Deg;
            j2.ValueDeg = poseB.Pose.J2Deg;
            j3.ValueDeg = poseB.Pose.J3Deg;
            j4.ValueDeg = poseB.Pose.J4Deg;
            applyingFeedback = false;
            UpdateViewFromSliders();
            try
            {
                // Starts a fresh segment trace; later >SEG:, >CART:, >LN: and >CAN: lines are
                // appended by Log.
                File.WriteAllText(segLogPath, ">>Line " + poseA.Name + " -> " + poseB.Name + Environment.NewLine);
            }
            catch
            {
            }
            Log(">>Line " + poseA.Name + " -> " + poseB.Name +
                "  " + len.ToString("0.0", CultureInfo.InvariantCulture) + " mm wrist  743 CART 1 mm chords" +
                "  to X=" + figB.Wrist.X.ToString("0.0", CultureInfo.InvariantCulture) +
                " Y=" + figB.Wrist.Y.ToString("0.0", CultureInfo.InvariantCulture) +
                " Z=" + figB.Wrist.Z.ToString("0.0", CultureInfo.InvariantCulture));
        }
        private void OnLinePlayTick()
        {
        }
        private void StopLinePlay(bool abortMotion)
        {
            linePlayIndex = -1;
            linePlay.Clear();
            if (playIndex < 0 && posePlayIndex < 0)
                playTimer.Stop();
            if (abortMotion)
                robot.Abort();
        }
        /// <summary>
        /// Recolouring resets every background to black, which clears the last highlight. The n-th
        /// parseable line then gets a yellow background and is scrolled into view, and the
        /// selection is left on it.
        /// </summary>
        private void HighlightPoseIndex(int poseIndex)
        {
            ColorizePoseBox();
            string[] lines = poseBox.Lines;
            int found = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                NamedPose item;
                if (!TryParsePoseLine(lines[i], out item))
                    continue;
                found++;
                if (found != poseIndex)
                    continue;
                int start = poseBox.GetFirstCharIndexFromLine(i);
                if (start < 0)
                    return;
                int len = lines[i].Length;
                if (len < 1)
                    len = 1;
                poseBox.Select(start, len);
                poseBox.SelectionBackColor = Color.FromArgb(255, 220, 120);
                poseBox.ScrollToCaret();
                return;
            }
        }
        /// <summary>
        /// Refuses to start while any playback runs, when disconnected, or with no points. The
        /// editor becomes read-only for the run, and each play tick sends the next point.
        /// </summary>
        private void OnPlayPoses(object sender, EventArgs e)
        {
            if (posePlayIndex >= 0 || playIndex >= 0 || linePlayIndex >= 0)
                return;
            if (!robot.IsOpen)
            {
                Log("Point Play: not connected");
                return;
            }
            SyncSequenceFromBox();
            if (sequence.Count < 1)
            {
                Log("Point Play: no points");
                return;
            }
            if (posePlayButton != null)
                posePlayButton.Enabled = false;
            poseBox.ReadOnly = true;
            posePlayIndex = 0;
            playSentAt = DateTime.MinValue;
            playTimer.Start();
            Log("Point Play " + sequence.Count.ToString(CultureInfo.InvariantCulture) + " points");
        }
        private void OnStopPoses(object sender, EventArgs e)
        {
            StopLinePlay(false);
            StopPosePlay(true);
        }
        /// <summary>
        /// Resets point play, unlocks the editor, recolours to remove the highlight, stops the
        /// shared timer when no other mode needs it, and aborts motion on request.
        /// </summary>
        private void StopPosePlay(bool abortMotion)
        {
            posePlayIndex = -1;
            if (poseBox != null)
                poseBox.ReadOnly = false;
            if (posePlayButton != null)
                posePlayButton.Enabled = true;
            ColorizePoseBox();
            if (playIndex < 0 && linePlayIndex < 0)
                playTimer.Stop();
            if (abortMotion)
                robot.Abort();
        }
        /// <summary>
        /// Sends the line at the caret with its comment removed. Example: 'G0 X10 ; test' sends 'G0
        /// X10', and a blank or comment-only line sends nothing.
        /// </summary>
        private void OnGoGcodeLine(object sender, EventArgs e)
        {
            if (!robot.IsOpen)
            {
                Log(">>Line: not connected");
                return;
            }
            if (gcodeBox.Lines.Length < 1)
                return;
            int rawLine = gcodeBox.GetLineFromCharIndex(gcodeBox.SelectionStart);
            if (rawLine < 0 || rawLine >= gcodeBox.Lines.Length)
                return;
            string cmd = StripGcodeComment(gcodeBox.Lines[rawLine]);
            if (cmd.Length < 1)
            {
                Log(">>Line: empty / comment");
                return;
            }
            HighlightGcodeRawLine(rawLine);
            robot.EnqueueLine(cmd);
            Log(">>Line " + cmd);
        }
        /// <summary>
        /// Starts a G-code run from the top. The editor is first rewritten so each move is followed
        /// by M0 and then captured into gcodePlayWords, so later edits do not change this run. The
        /// board gets Resume, both hold flags are cleared and the first line is highlighted before
        /// the timer starts.
        /// </summary>
        private void OnPlay(object sender, EventArgs e)
        {
            if (playIndex >= 0 || posePlayIndex >= 0 || linePlayIndex >= 0)
                return;
            if (!robot.IsOpen)
            {
                Log("G-code Play: not connected");
                return;
            }
            EnsureM0AfterMoves();
            int count = BuildGcodePlay();
            if (count == 0)
            {
                Log("G-code Play: no commands");
                return;
            }
            robot.Resume();
            gcodeHostPaused = false;
            gcodeWaitHome = false;
            gcodeBox.ReadOnly = true;
            if (gcodeRunButton != null)
                gcodeRunButton.Enabled = false;
            playIndex = 0;
            playSentAt = DateTime.MinValue;
            HighlightGcodeRawLine(gcodePlayRawIndex[0]);
            playTimer.Start();
            Log("G-code Run " + gcodePlayWords.Length.ToString(CultureInfo.InvariantCulture) +
                " lines — M0 holds; Resume 0x01 to continue");
        }
        private void OnStopPlay(object sender, EventArgs e)
        {
            StopLinePlay(false);
            StopGcodePlay(true);
        }

        private void StopGcodePlay(bool abortMotion)
        {
            playIndex = -1;
            gcodeHostPaused = false;
            gcodeWaitHome = false;
            if (gcodeBox != null)
                gcodeBox.ReadOnly = false;
            if (gcodeRunButton != null)
                gcodeRunButton.Enabled = true;
            ClearGcodeHighlight();
            if (posePlayIndex < 0 && linePlayIndex < 0)
                playTimer.Stop();
            if (abortMotion)
                robot.Abort();
        }

        /// <summary>
        /// Examples: 'G0 X5', 'G00' and 'G1 Y2' count as moves; 'G10', 'G28' and 'G90' do not.
        /// </summary>
        private static bool GcodeLineIsMove(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            string t = line.TrimStart();
            if (t.Length < 2)
                return false;
            // Rapid G0 / feed G1 only. G28 / G90 / G91 must not start a same-line M0.
            if (t[0] != 'G' && t[0] != 'g')
                return false;
            return t[1] == '0' || (t[1] == '1' && (t.Length == 2 || !char.IsDigit(t[2])));
        }

        /// <summary>
        /// Leading blanks are ignored and the G28 prefix is matched case-insensitively, so 'g28 S1
        /// X0' counts.
        /// </summary>
        private static bool IsG28Line(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            string t = line.TrimStart();
            if (t.Length < 3)
                return false;
            if (t[0] != 'G' && t[0] != 'g')
                return false;
            return t.StartsWith("G28", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exactly M0 followed by nothing or a non-digit: 'M0' and 'm0 P5' count, 'M00' and 'M01'
        /// do not.
        /// </summary>
        private static bool IsM0Line(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            string t = line.TrimStart();
            if (t.Length < 2)
                return false;
            if (t[0] != 'M' && t[0] != 'm')
                return false;
            if (t[1] != '0')
                return false;
            if (t.Length > 2 && char.IsDigit(t[2]))
                return false;
            return true;
        }

        private bool NextGcodePlayIsM0(int index)
        {
            if (gcodePlayWords == null || index + 1 >= gcodePlayWords.Length)
                return false;
            return IsM0Line(gcodePlayWords[index + 1]);
        }
        /// <summary>
        /// Keeps the non-empty, comment-stripped lines together with their editor line indices.
        /// Example: ';c', 'G90', '', 'G0 X1' give the words 'G90' and 'G0 X1' with raw indices 1
        /// and 3. Returns the count, and 0 means nothing to run.
        /// </summary>
        private int BuildGcodePlay()
        {
            List<string> words = new List<string>();
            List<int> raw = new List<int>();
            string[] lines = gcodeBox.Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                string cmd = StripGcodeComment(lines[i]);
                if (cmd.Length < 1)
                    continue;
                words.Add(cmd);
                raw.Add(i);
            }
            gcodePlayWords = words.ToArray();
            gcodePlayRawIndex = raw.ToArray();
            return gcodePlayWords.Length;
        }
        /// <summary>
        /// Cuts at the first ';' and trims. A line that is wholly one parenthesised comment becomes
        /// empty, while parentheses inside a command stay. Examples: '(setup)' gives '', and 'G0 X1
        /// (a)' is kept as is.
        /// </summary>
        private static string StripGcodeComment(string rawLine)
        {
            if (string.IsNullOrEmpty(rawLine))
                return "";
            int semi = rawLine.IndexOf(';');
            if (semi >= 0)
                rawLine = rawLine.Substring(0, semi);
            rawLine = rawLine.Trim();
            if (rawLine.StartsWith("(", StringComparison.Ordinal) &&
                rawLine.EndsWith(")", StringComparison.Ordinal))
            {
                return "";
            }
            return rawLine;
        }
        /// <summary>
        /// Recolours after each edit unless the change comes from the colouring itself.
        /// </summary>
        private void OnGcodeTextChanged(object sender, EventArgs e)
        {
            if (gcodeColoring)
                return;
            ColorizeGcode();
        }
        /// <summary>
        /// Repaints the whole editor: all text is reset to grey on black, which also removes the
        /// run highlight, then ';' comments to the end of the line turn green and each word is
        /// coloured by its first letter, G cyan, M orange, axis and parameter letters light green.
        /// Example: in 'G0 X10.5 ;go', 'G0' is cyan, 'X10.5' light green and the comment green.
        /// </summary>
        private void ColorizeGcode()
        {
            if (gcodeBox == null || gcodeColoring)
                return;
            gcodeColoring = true;
            // Saved because every Select below moves the selection.
            int restoreSelection = gcodeBox.SelectionStart;
            int restoreLength = gcodeBox.SelectionLength;
            string text = gcodeBox.Text;
            gcodeBox.SelectAll();
            gcodeBox.SelectionColor = Color.FromArgb(230, 230, 230);
            gcodeBox.SelectionBackColor = Color.Black;
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (ch == ';')
                {
                    // RichTextBox text uses '\n' line breaks, so positions in this string match
                    // the box's character indices.
                    int eol = text.IndexOf('\n', i);
                    if (eol < 0)
                        eol = text.Length;
                    gcodeBox.Select(i, eol - i);
                    gcodeBox.SelectionColor = Color.FromArgb(110, 190, 110);
                    i = eol;
                    continue;
                }
                if (!GcodeWordStartsHere(text, i) || !char.IsLetter(ch))
                {
                    i++;
                    continue;
                }
                int stop = GcodeWordEnd(text, i);
                Color color;
                if (ch == 'G' || ch == 'g')
                    color = Color.FromArgb(80, 210, 255);
                else if (ch == 'M' || ch == 'm')
                    color = Color.FromArgb(255, 170, 80);
                else if (IsGcodeAxisLetter(ch))
                    color = Color.FromArgb(180, 230, 120);
                else
                    color = Color.FromArgb(230, 230, 230);
                gcodeBox.Select(i, stop - i);
                gcodeBox.SelectionColor = color;
                i = stop;
            }
            // The saved caret is clamped in case the text is shorter now.
            if (restoreSelection > gcodeBox.TextLength)
                restoreSelection = gcodeBox.TextLength;
            gcodeBox.Select(restoreSelection, restoreLength);
            gcodeColoring = false;
        }
        /// <summary>
        /// A word starts at position 0 or after whitespace, so 'X10Y5' is one word coloured by its
        /// X.
        /// </summary>
        private static bool GcodeWordStartsHere(string text, int pos)
        {
            if (pos <= 0)
                return true;
            return char.IsWhiteSpace(text[pos - 1]);
        }
        /// <summary>
        /// The word extends over letters, digits, '.', '-' and '+'.
        /// </summary>
        private static int GcodeWordEnd(string text, int pos)
        {
            int i = pos + 1;
            while (i < text.Length)
            {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '+')
                {
                    i++;
                    continue;
                }
                break;
            }
            return i;
        }
        /// <summary>
        /// Axis letters and the F, S and P parameters share one colour.
        /// </summary>
        private static bool IsGcodeAxisLetter(char ch)
        {
            char u = char.ToUpperInvariant(ch);
            return u == 'X' || u == 'Y' || u == 'Z' ||
                u == 'A' || u == 'B' || u == 'C' ||
                u == 'F' || u == 'S' || u == 'P';
        }
        /// <summary>
        /// Clears the previous highlight, then paints the given editor line yellow and scrolls to
        /// it, remembering the span for ClearGcodeHighlight. An empty line is given length 1 so
        /// something shows.
        /// </summary>
        private void HighlightGcodeRawLine(int rawLine)
        {
            ClearGcodeHighlight();
            if (gcodeBox == null || rawLine < 0)
                return;
            string[] lines = gcodeBox.Lines;
            if (rawLine >= lines.Length)
                return;
            int start = gcodeBox.GetFirstCharIndexFromLine(rawLine);
            if (start < 0)
                return;
            int len = lines[rawLine].Length;
            if (len < 1)
                len = 1;
            gcodeBox.Select(start, len);
            gcodeBox.SelectionBackColor = Color.FromArgb(255, 220, 120);
            gcodeHlStart = start;
            gcodeHlLen = len;
            gcodeBox.ScrollToCaret();
        }
        /// <summary>
        /// Restores the background of the remembered span, shortened if the text has shrunk, and
        /// forgets it.
        /// </summary>
        private void ClearGcodeHighlight()
        {
            if (gcodeBox == null)
                return;
            if (gcodeHlStart >= 0 && gcodeHlStart < gcodeBox.TextLength)
            {
                int len = gcodeHlLen;
                if (gcodeHlStart + len > gcodeBox.TextLength)
                    len = gcodeBox.TextLength - gcodeHlStart;
                gcodeBox.Select(gcodeHlStart, len);
                gcodeBox.SelectionBackColor = gcodeBox.BackColor;
            }
            gcodeHlStart = -1;
            gcodeHlLen = 0;
        }
        /// <summary>
        /// An exception in a tick is written to CloseLog and the timer keeps running.
        /// </summary>
        private void OnPlayTick(object sender, EventArgs e)
        {
            try
            {
                OnPlayTickCore();
            }
            catch (Exception ex)
            {
                CloseLog.Write("OnPlayTick", ex);
            }
        }
        /// <summary>
        /// Line play is served first, then point play, then the G-code run, which sends one line
        /// per tick while robot.IsBusy is false. Example: words 'G90', 'G0 X1', 'M0': tick 1 sends
        /// G90; tick 2 sends G0 X1 and advances, since the next word is M0; tick 3 sends M0 and
        /// pauses. After Resume the next tick finds the end and stops with 'G-code done'.
        /// </summary>
        private void OnPlayTickCore()
        {
            if (linePlayIndex >= 0)
            {
                OnLinePlayTick();
                return;
            }
            if (posePlayIndex >= 0)
            {
                OnPosePlayTick();
                return;
            }
            // No words, or an index past the end, ends a run that was active.
            if (gcodePlayWords == null || playIndex < 0 || playIndex >= gcodePlayWords.Length)
            {
                if (playIndex >= 0)
                {
                    StopGcodePlay(false);
                    statusQueue.Text = "G-code done";
                }
                return;
            }
            if (gcodeHostPaused || gcodeWaitHome)
                return;
            if (robot.IsBusy)
                return;
            HighlightGcodeRawLine(gcodePlayRawIndex[playIndex]);
            robot.EnqueueLine(gcodePlayWords[playIndex]);
            playSentAt = DateTime.UtcNow;
            // After a G28 the timer stays stopped until OnHomeDoneFromRobot sees the board report
            // homing done.
            if (IsG28Line(gcodePlayWords[playIndex]))
            {
                playIndex++;
                gcodeWaitHome = true;
                playTimer.Stop();
                statusQueue.Text = "G28 — holding G-code";
                Log("G28 running — later G-code waits for HOME DONE");
                return;
            }
            if (IsM0Line(gcodePlayWords[playIndex]))
            {
                playIndex++;
                PauseHostAtM0();
                return;
            }
            // A move without an M0 after it gets an M0 sent here, and the run pauses as if that M0
            // were in the text.
            if (GcodeLineIsMove(gcodePlayWords[playIndex]) && !NextGcodePlayIsM0(playIndex))
            {
                robot.EnqueueLine("M0");
                playIndex++;
                PauseHostAtM0();
                return;
            }
            playIndex++;
        }
        private void PauseHostAtM0()
        {
            gcodeHostPaused = true;
            playTimer.Stop();
            statusQueue.Text = "M0 pause — Resume 0x01";
            Log("M0 pause — press Resume 0x01");
        }
        /// <summary>
        /// Resume always goes to the board; the host run restarts only when it is paused at M0, not
        /// while it waits for G28.
        /// </summary>
        private void OnResumeGcode(object sender, EventArgs e)
        {
            robot.Resume();
            if (!gcodeHostPaused || playIndex < 0)
                return;
            gcodeHostPaused = false;
            playTimer.Start();
            Log("Resume G-code");
        }
        /// <summary>
        /// Sends one point per tick once the board is not busy: sliders, G90, M211 S0 and the joint
        /// G0, then the highlight, then G4 with the dwell. Example: a dwell of 1.5 s gives 'G4
        /// P1500'. After the last point it stops with 'Points done'.
        /// </summary>
        private void OnPosePlayTick()
        {
            if (posePlayIndex >= sequence.Count)
            {
                StopPosePlay(false);
                statusQueue.Text = "Points done";
                return;
            }
            if (robot.IsBusy)
                return;
            GoToPoseIndex(posePlayIndex, true);
            HighlightPoseIndex(posePlayIndex);
            // The dwell becomes whole milliseconds, at least 1.
            int p = (int)((double)dwellBox.Value * 1000.0);
            if (p < 1)
                p = 1;
            robot.EnqueueLine(string.Format(CultureInfo.InvariantCulture, "G4 P{0}", p));
            playSentAt = DateTime.UtcNow;
            posePlayIndex++;
        }
        /// <summary>
        /// Runs on a thread-pool thread every 80 ms: pumps the serial queue and writes the UTC time
        /// to a heartbeat file in the temp folder. Exceptions are swallowed.
        /// </summary>
        private void OnPumpThread(object state)
        {
            try
            {
                robot.Pump();
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "RoboSharpControl.heartbeat"),
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// UI-thread tick. A RoboSharpJog.txt file in the temp folder is read, deleted and its
        /// non-empty lines queued as commands; example: 'G91\r\nG0 X5\r\nG90' queues three lines.
        /// Then the queue is pumped, the status bar shows the progress of the active playback or
        /// the queue size and busy state, and the heartbeat is written.
        /// </summary>
        private void OnPumpTick(object sender, EventArgs e)
        {
            try
            {
                string jogPath = Path.Combine(Path.GetTempPath(), "RoboSharpJog.txt");
                if (File.Exists(jogPath))
                {
                    string raw = File.ReadAllText(jogPath);
                    File.Delete(jogPath);
                    // Splitting on both CR and LF with empty entries removed handles either line
                    // ending.
                    string[] lines = raw.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < lines.Length; j++)
                        robot.EnqueueLine(lines[j].Trim());
                    Log("jog-file " + raw.Replace("\r", " ").Replace("\n", " "));
                }
                robot.Pump();
                if (linePlayIndex >= 0)
                    statusQueue.Text = "Line " + linePlayIndex.ToString(CultureInfo.InvariantCulture) + "/" + linePlay.Count.ToString(CultureInfo.InvariantCulture) + " Q " + robot.QueuedCount.ToString(CultureInfo.InvariantCulture);
                else if (posePlayIndex >= 0)
                    statusQueue.Text = "Points " + posePlayIndex.ToString(CultureInfo.InvariantCulture) + "/" + sequence.Count.ToString(CultureInfo.InvariantCulture) + " Q " + robot.QueuedCount.ToString(CultureInfo.InvariantCulture);
                else if (playIndex >= 0 && gcodePlayWords != null)
                    statusQueue.Text = "G-code " + playIndex.ToString(CultureInfo.InvariantCulture) + "/" + gcodePlayWords.Length.ToString(CultureInfo.InvariantCulture) + " Q " + robot.QueuedCount.ToString(CultureInfo.InvariantCulture);
                else
                    statusQueue.Text = robot.IsOpen ? "Q " + robot.QueuedCount + (robot.IsBusy ? " busy" : " idle") : "Q —";
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "RoboSharpControl.heartbeat"),
                    DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                CloseLog.Write("OnPumpTick", ex);
            }
        }
        /// <summary>
        /// Posts an action to the UI thread without waiting. A disposed form drops it, and failures
        /// while posting or running it go to CloseLog instead of propagating.
        /// </summary>
        private void SafeInvoke(System.Action action)
        {
            if (IsDisposed)
                return;
            try
            {
                BeginInvoke(new System.Action(delegate
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        CloseLog.Write("UI invoke", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                CloseLog.Write("BeginInvoke", ex);
            }
        }
        /// <summary>
        /// Routes each board line on the UI thread. &gt;PC: lines fill the pulse table and reach
        /// the log only when they mention ZERO or TXFAIL; &gt;PW: lines fill the PWM column and are
        /// not logged; &gt;PO: lines update J5 and J6 and are then dropped by Log. COMPARE lines
        /// also go to the pulse footer, and a line with &gt;HOME: and DONE releases a run waiting
        /// after G28.
        /// </summary>
        private void OnRobotLine(string line)
        {
            SafeInvoke(delegate
            {
                if (!string.IsNullOrEmpty(line) && line.StartsWith(">PC:", StringComparison.Ordinal))
                {
                    ApplyPulseLine(line);
                    if (line.IndexOf("ZERO", StringComparison.OrdinalIgnoreCase) < 0 &&
                        line.IndexOf("TXFAIL", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return;
                    }
                }
                if (!string.IsNullOrEmpty(line) && line.StartsWith(">PW:", StringComparison.Ordinal))
                {
                    ApplyPwmLine(line);
                    return;
                }
                if (!string.IsNullOrEmpty(line) && line.StartsWith(">PO:", StringComparison.Ordinal))
                {
                    ApplyPoJoint(line, 'B', j5);
                    ApplyPoJoint(line, 'C', j6);
                }
                if (!string.IsNullOrEmpty(line) &&
                    line.IndexOf("COMPARE", StringComparison.Ordinal) >= 0 &&
                    pulseFoot != null)
                {
                    pulseFoot.Text = line;
                }
                Log(line);
                if (line.IndexOf(">HOME:", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    line.IndexOf("DONE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    OnHomeDoneFromRobot();
                }
            });
        }

        /// <summary>
        /// Ignored unless a run is active and waiting for homing; otherwise the play timer starts
        /// again.
        /// </summary>
        private void OnHomeDoneFromRobot()
        {
            if (!gcodeWaitHome || playIndex < 0)
                return;
            gcodeWaitHome = false;
            playTimer.Start();
            Log("HOME DONE — G-code continues");
        }
        /// <summary>
        /// Status texts that start with &gt;Hy: become the ident label; every status text is
        /// logged.
        /// </summary>
        private void OnRobotStatus(string text)
        {
            SafeInvoke(delegate
            {
                if (text.StartsWith(">Hy:"))
                    identLabel.Text = text;
                Log(text);
            });
        }
        /// <summary>
        /// Applies J1–J4 from a position report: live markers always, slider values only when no
        /// playback runs and no user move happened in the last 900 ms. The view is set directly, so
        /// the XYZ boxes keep their earlier values.
        /// </summary>
        private void OnRobotPosition(ArmKinematics.Pose pose)
        {
            SafeInvoke(delegate
            {
                j1.SetLiveDeg(pose.J1Deg);
                j2.SetLiveDeg(pose.J2Deg);
                j3.SetLiveDeg(pose.J3Deg);
                j4.SetLiveDeg(pose.J4Deg);
                if (playIndex >= 0 || posePlayIndex >= 0 || linePlayIndex >= 0)
                    return;
                if ((DateTime.UtcNow - lastUserMove).TotalMilliseconds < 900)
                    return;
                applyingFeedback = true;
                j1.ValueDeg = pose.J1Deg;
                j2.ValueDeg = pose.J2Deg;
                j3.ValueDeg = pose.J3Deg;
                j4.ValueDeg = pose.J4Deg;
                applyingFeedback = false;
                view.Pose = CurrentPose();
            });
        }
        /// <summary>
        /// Drops &gt;PO: lines, copies segment-trace lines into segLogPath, then appends the text
        /// in a colour chosen by its prefix.
        /// </summary>
        private void Log(string text)
        {
            if (!string.IsNullOrEmpty(text) && text.StartsWith(">PO:", StringComparison.Ordinal))
                return;
            if (!string.IsNullOrEmpty(text))
            {
                if (text.StartsWith(">SEG:", StringComparison.Ordinal) ||
                    text.StartsWith(">CART:", StringComparison.Ordinal) ||
                    text.StartsWith(">LN:", StringComparison.Ordinal) ||
                    text.StartsWith(">CAN:", StringComparison.Ordinal) ||
                    text.StartsWith(">>Line", StringComparison.Ordinal))
                {
                    // Trace write errors are ignored.
                    try
                    {
                        File.AppendAllText(segLogPath, text + Environment.NewLine);
                    }
                    catch
                    {
                    }
                }
            }
            LogColored(text, ColorForLogLine(text));
        }

        /// <summary>
        /// The first matching rule wins, so a '&gt;SOAP:' line containing 'error' is red rather
        /// than green. Lines such as '&gt; G…', '&gt; M…' or '&gt; T…' are cyan, and other lines
        /// starting with '&gt;' light blue.
        /// </summary>
        private static System.Drawing.Color ColorForLogLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return System.Drawing.Color.White;
            if (text.StartsWith("TX ", StringComparison.OrdinalIgnoreCase) ||
                text.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.StartsWith("IK ", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(255, 96, 96);
            if (text.StartsWith("SOAP TX:", StringComparison.Ordinal) ||
                text.StartsWith(">SOAP:", StringComparison.Ordinal) ||
                text.StartsWith("SOAP RX:", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(180, 220, 90);
            if (text.StartsWith(">CAN:", StringComparison.Ordinal) ||
                text.StartsWith(">LN:", StringComparison.Ordinal) ||
                text.StartsWith(">SEG:", StringComparison.Ordinal) ||
                text.StartsWith(">CART:", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(255, 180, 60);
            if (text.StartsWith(">Hy:", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(255, 210, 80);
            if (text.StartsWith(">PO:", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(120, 220, 140);
            if (text.StartsWith("> ", StringComparison.Ordinal) && text.Length > 3)
            {
                char c = text[2];
                if (c == 'G' || c == 'M' || c == 'T')
                    return System.Drawing.Color.FromArgb(80, 210, 255);
            }
            if (text.StartsWith("Opened", StringComparison.Ordinal) ||
                text.StartsWith("Closed", StringComparison.Ordinal) ||
                text.StartsWith("Link", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(170, 180, 190);
            if (text.StartsWith(">", StringComparison.Ordinal))
                return System.Drawing.Color.FromArgb(160, 230, 255);
            return System.Drawing.Color.FromArgb(230, 230, 230);
        }

        /// <summary>
        /// Past 80000 characters the whole log is cleared. Colour and font are set on an empty
        /// selection at the end so the appended text takes them, then the view scrolls to the end.
        /// </summary>
        private void LogColored(string text, System.Drawing.Color color)
        {
            if (logBox.TextLength > 80000)
                logBox.Clear();
            logBox.SelectionStart = logBox.TextLength;
            logBox.SelectionLength = 0;
            logBox.SelectionColor = color;
            logBox.SelectionFont = logFont;
            logBox.AppendText(text + Environment.NewLine);
            logBox.SelectionStart = logBox.TextLength;
            logBox.ScrollToCaret();
        }
        /// <summary>
        /// Each parseable line is rewritten in FormatPoseLine form and other lines are kept as they
        /// are. Example: 'P1,10,20,30,0,5' becomes 'P1  J1=10.000  J2=20.000  J3=30.000  J4=0.000
        /// G=5.000  F=40.000'. Without a file the editor gets a single comment line.
        /// </summary>
        private void LoadSequence()
        {
            if (poseBox == null)
                return;
            if (!File.Exists(sequencePath))
            {
                poseBox.Text =
                    "; Saved points. Save pose appends a line. Edit freely." + Environment.NewLine;
                ColorizePoseBox();
                return;
            }
            string[] lines = File.ReadAllLines(sequencePath);
            StringBuilder fresh = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
            {
                NamedPose item;
                string raw = lines[i];
                if (TryParsePoseLine(raw, out item))
                    fresh.AppendLine(FormatPoseLine(item));
                else
                    fresh.AppendLine(raw);
            }
            poseBox.Text = fresh.ToString();
            SyncSequenceFromBox();
            ColorizePoseBox();
        }
        /// <summary>
        /// Starter program used when no autosave file exists: Cartesian mode, two moves each
        /// followed by M0, then back to joint mode.
        /// </summary>
        private static string DefaultGcode()
        {
            return
                "; Home first. Cartesian mm = straight line. Joint G0 is an arc." +
                Environment.NewLine +
                "; Comments start with ; and are not sent." + Environment.NewLine +
                "M211 S1" + Environment.NewLine +
                "G90" + Environment.NewLine +
                "G0 X0 Y250 Z0 F30" + Environment.NewLine +
                "M0" + Environment.NewLine +
                "G0 X80 Y250 Z0 F30" + Environment.NewLine +
                "M0" + Environment.NewLine +
                "M211 S0" + Environment.NewLine;
        }
        /// <summary>
        /// Loads the autosave or the starter text, then applies the M0 rule and colours the editor.
        /// </summary>
        private void LoadGcode()
        {
            if (File.Exists(gcodePath))
                gcodeBox.Text = File.ReadAllText(gcodePath);
            else
                gcodeBox.Text = DefaultGcode();
            EnsureM0AfterMoves();
            ColorizeGcode();
        }
        /// <summary>
        /// Rebuilds the editor so each move is followed by M0, unless the next non-blank,
        /// non-comment line already is M0. Example: 'G0 X1', 'G0 X2' becomes 'G0 X1', 'M0', 'G0
        /// X2', 'M0'. Each kept line ends with a line break, and the caret is put back, clamped to
        /// the new length.
        /// </summary>
        private void EnsureM0AfterMoves()
        {
            if (gcodeBox == null)
                return;
            string[] raw = gcodeBox.Lines;
            StringBuilder built = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                // A text ending in a newline has an empty last line.
                if (i == raw.Length - 1 && raw[i].Length == 0)
                    break;
                built.AppendLine(raw[i]);
                string cmd = StripGcodeComment(raw[i]);
                if (!GcodeLineIsMove(cmd))
                    continue;
                if (NextVisibleGcodeIsM0(raw, i))
                    continue;
                built.AppendLine("M0");
            }
            int sel = gcodeBox.SelectionStart;
            gcodeBox.Text = built.ToString();
            if (sel > gcodeBox.TextLength)
                sel = gcodeBox.TextLength;
            gcodeBox.SelectionStart = sel;
            ColorizeGcode();
        }
        /// <summary>
        /// Skips blank and comment lines; the first real line decides, using the same M0 test as
        /// IsM0Line. False when no line follows.
        /// </summary>
        private static bool NextVisibleGcodeIsM0(string[] raw, int afterIndex)
        {
            for (int i = afterIndex + 1; i < raw.Length; i++)
            {
                string cmd = StripGcodeComment(raw[i]).TrimStart();
                if (cmd.Length < 1)
                    continue;
                if (cmd[0] != 'M' && cmd[0] != 'm')
                    return false;
                if (cmd.Length < 2 || cmd[1] != '0')
                    return false;
                if (cmd.Length > 2 && char.IsDigit(cmd[2]))
                    return false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes the editor to the autosave path; write errors are not caught here.
        /// </summary>
        private void SaveGcode()
        {
            if (gcodeBox == null)
                return;
            File.WriteAllText(gcodePath, gcodeBox.Text);
        }
        /// <summary>
        /// Writes the chosen file, remembers it for the dialogs, and updates the autosave copy too.
        /// </summary>
        private void OnSaveGcodeFile(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "Save G-code";
            dialog.Filter = "G-code (*.gcode;*.nc;*.txt)|*.gcode;*.nc;*.txt|All files (*.*)|*.*";
            dialog.DefaultExt = "gcode";
            dialog.FileName = Path.GetFileName(lastGcodeFile);
            dialog.InitialDirectory = Path.GetDirectoryName(lastGcodeFile);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            File.WriteAllText(dialog.FileName, gcodeBox.Text);
            lastGcodeFile = dialog.FileName;
            SaveGcode();
            Log("G-code saved " + dialog.FileName);
        }
        /// <summary>
        /// The loaded text is coloured and autosaved as it is; missing M0 lines are added only by
        /// the next Run or append.
        /// </summary>
        private void OnLoadGcodeFile(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Load G-code";
            dialog.Filter = "G-code (*.gcode;*.nc;*.txt)|*.gcode;*.nc;*.txt|All files (*.*)|*.*";
            dialog.FileName = Path.GetFileName(lastGcodeFile);
            dialog.InitialDirectory = Path.GetDirectoryName(lastGcodeFile);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            gcodeBox.Text = File.ReadAllText(dialog.FileName);
            lastGcodeFile = dialog.FileName;
            ColorizeGcode();
            SaveGcode();
            Log("G-code loaded " + dialog.FileName);
        }
        /// <summary>
        /// Writes the editor text as shown, comments included, and refreshes the autosave.
        /// </summary>
        private void OnSavePoseFile(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "Save points";
            dialog.Filter = "Points (*.txt;*.pts)|*.txt;*.pts|All files (*.*)|*.*";
            dialog.DefaultExt = "txt";
            dialog.FileName = Path.GetFileName(lastPoseFile);
            dialog.InitialDirectory = Path.GetDirectoryName(lastPoseFile);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            SyncSequenceFromBox();
            File.WriteAllText(dialog.FileName, poseBox.Text);
            lastPoseFile = dialog.FileName;
            SaveSequence();
            Log("Points saved " + dialog.FileName);
        }
        /// <summary>
        /// Unlike the start-up load, the text is not rewritten into canonical form; it is parsed,
        /// coloured and autosaved as it stands.
        /// </summary>
        private void OnLoadPoseFile(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Load points";
            dialog.Filter = "Points (*.txt;*.pts)|*.txt;*.pts|All files (*.*)|*.*";
            dialog.FileName = Path.GetFileName(lastPoseFile);
            dialog.InitialDirectory = Path.GetDirectoryName(lastPoseFile);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            poseBox.Text = File.ReadAllText(dialog.FileName);
            lastPoseFile = dialog.FileName;
            SyncSequenceFromBox();
            ColorizePoseBox();
            SaveSequence();
            Log("Points loaded " + dialog.FileName);
        }
        private void SaveSequence()
        {
            if (poseBox == null)
                return;
            SyncSequenceFromBox();
            File.WriteAllText(sequencePath, poseBox.Text);
        }
        /// <summary>
        /// Canonical point line, read back by the key=value branch of TryParsePoseLine. Example:
        /// 'P1  J1=0.000  J2=20.000  J3=50.000  J4=0.000  G=0.000  F=40.000'.
        /// </summary>
        private static string FormatPoseLine(NamedPose item)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0}  J1={1:0.000}  J2={2:0.000}  J3={3:0.000}  J4={4:0.000}  G={5:0.000}  F={6:0.000}",
                item.Name, item.Pose.J1Deg, item.Pose.J2Deg, item.Pose.J3Deg, item.Pose.J4Deg,
                item.Pose.Grip, item.Feed);
        }
        /// <summary>
        /// The editor text is the source of truth: the list is rebuilt from it on each call, in
        /// text order, skipping lines that do not parse.
        /// </summary>
        private void SyncSequenceFromBox()
        {
            sequence.Clear();
            if (poseBox == null)
                return;
            foreach (string raw in poseBox.Lines)
            {
                NamedPose item;
                if (TryParsePoseLine(raw, out item))
                    sequence.Add(item);
            }
        }
        /// <summary>
        /// A line with a comma is CSV: name, J1, J2, J3, J4, grip and an optional feed; fewer than
        /// six fields or an empty name fail. Otherwise the first word is the name and KEY=value
        /// words set J1–J4, G or GRIP and F, keys case-insensitive and unknown ones ignored. Feed
        /// defaults to 40 and angles to 0. Blank and ';' lines fail; any other line of two or more
        /// words succeeds, even if no key matches.
        /// </summary>
        private static bool TryParsePoseLine(string raw, out NamedPose item)
        {
            item = new NamedPose();
            item.Name = "P";
            item.Feed = 40f;
            if (string.IsNullOrEmpty(raw))
                return false;
            raw = raw.Trim();
            if (raw.StartsWith(";", StringComparison.Ordinal))
                return false;
            if (raw.IndexOf(',') >= 0)
            {
                string[] csv = raw.Split(',');
                if (csv.Length < 6)
                    return false;
                item.Name = csv[0].Trim();
                item.Pose.J1Deg = ParseF(csv[1]);
                item.Pose.J2Deg = ParseF(csv[2]);
                item.Pose.J3Deg = ParseF(csv[3]);
                item.Pose.J4Deg = ParseF(csv[4]);
                item.Pose.Grip = ParseF(csv[5]);
                if (csv.Length > 6)
                    item.Feed = ParseF(csv[6]);
                return item.Name.Length > 0;
            }
            string[] parts = raw.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return false;
            item.Name = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                int eq = part.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = part.Substring(0, eq).Trim().ToUpperInvariant();
                string val = part.Substring(eq + 1).Trim();
                if (key == "J1")
                    item.Pose.J1Deg = ParseF(val);
                else if (key == "J2")
                    item.Pose.J2Deg = ParseF(val);
                else if (key == "J3")
                    item.Pose.J3Deg = ParseF(val);
                else if (key == "J4")
                    item.Pose.J4Deg = ParseF(val);
                else if (key == "G" || key == "GRIP")
                    item.Pose.Grip = ParseF(val);
                else if (key == "F")
                    item.Feed = ParseF(val);
            }
            return true;
        }
        private void OnPoseTextChanged(object sender, EventArgs e)
        {
            if (poseColoring)
                return;
            ColorizePoseBox();
        }
        /// <summary>
        /// Same repaint as ColorizeGcode with point colours: words starting with P cyan; J, axis, G
        /// and F words light green. Resetting the background also clears the playback highlight.
        /// </summary>
        private void ColorizePoseBox()
        {
            if (poseBox == null || poseColoring)
                return;
            poseColoring = true;
            int restoreSelection = poseBox.SelectionStart;
            int restoreLength = poseBox.SelectionLength;
            string text = poseBox.Text;
            poseBox.SelectAll();
            poseBox.SelectionColor = Color.FromArgb(230, 230, 230);
            poseBox.SelectionBackColor = Color.Black;
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (ch == ';')
                {
                    int eol = text.IndexOf('\n', i);
                    if (eol < 0)
                        eol = text.Length;
                    poseBox.Select(i, eol - i);
                    poseBox.SelectionColor = Color.FromArgb(110, 190, 110);
                    i = eol;
                    continue;
                }
                if (!GcodeWordStartsHere(text, i) || !char.IsLetter(ch))
                {
                    i++;
                    continue;
                }
                int stop = GcodeWordEnd(text, i);
                Color color;
                if (ch == 'P' || ch == 'p')
                    color = Color.FromArgb(80, 210, 255);
                else if (ch == 'J' || ch == 'j' || IsGcodeAxisLetter(ch) ||
                    ch == 'G' || ch == 'g' || ch == 'F' || ch == 'f')
                    color = Color.FromArgb(180, 230, 120);
                else
                    color = Color.FromArgb(230, 230, 230);
                poseBox.Select(i, stop - i);
                poseBox.SelectionColor = color;
                i = stop;
            }
            if (restoreSelection > poseBox.TextLength)
                restoreSelection = poseBox.TextLength;
            poseBox.Select(restoreSelection, restoreLength);
            poseColoring = false;
        }
        /// <summary>
        /// Unparsable text gives 0.
        /// </summary>
        private static float ParseF(string s)
        {
            float f;
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f);
            return f;
        }
        /// <summary>
        /// Saves the dwell time, settings, G-code and axis configuration, logging any error, then
        /// stops the play and UI timers, disposes the thread-pool pump timer, and disposes the
        /// serial link.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CloseLog.Write("OnFormClosed reason=" + e.CloseReason.ToString(), null);
            try
            {
                settings.PlayDwellSec = (float)dwellBox.Value;
                settings.Save();
                SaveGcode();
                if (settingsPage != null)
                {
                    settingsPage.StoreToConfig();
                    AxisConfig.Save(axes);
                }
            }
            catch (Exception ex)
            {
                CloseLog.Write("OnFormClosed settings", ex);
            }
            if (playTimer != null)
                playTimer.Stop();
            if (pumpThread != null)
                pumpThread.Dispose();
            if (pumpTimer != null)
                pumpTimer.Stop();
            try
            {
                robot.Dispose();
            }
            catch (Exception ex)
            {
                CloseLog.Write("OnFormClosed robot.Dispose", ex);
            }
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Value type, so a point taken from sequence is a copy and changing it leaves the list
        /// alone; ToString gives a one-decimal summary.
        /// </summary>
        private struct NamedPose
        {
            public string Name;
            public ArmKinematics.Pose Pose;
            public float Feed;
            public override string ToString()
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "{0}  J1 {1:0.0}  J2 {2:0.0}  J3 {3:0.0}  J4 {4:0.0}  F{5:0}",
                    Name, Pose.J1Deg, Pose.J2Deg, Pose.J3Deg, Pose.J4Deg, Feed);
            }
        }
    }
}
