/*
 * Shows live DirectShow video through AForge and runs a test sweep of joint C/J6 on a thread-pool
 * task. The sweep sends G-code lines through the host's SendLine callback and polls RobotIsBusy
 * until the robot is idle. At each position it grabs a frame, saves it as JPEG and asks
 * AngleVision for the angle it sees. Each result is appended to sweep.txt in a temp folder and
 * shown in the list box, and a least-squares check then prints PASS or FAIL. The worker updates
 * the UI only through BeginInvoke or Invoke. StopVideo sets sweepCancel, which ends the loop at
 * its next check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AForge.Video.DirectShow;
using AForge.Controls;

namespace RoboSharpControl
{
    /// Camera page, video plus the angle sweep of joint J6.
    internal sealed class CameraPage : UserControl
    {
        readonly VideoSourcePlayer player = new VideoSourcePlayer();
        readonly ComboBox cameraBox = new ComboBox();
        /// <summary>
        /// Same index as the items in cameraBox. It stays empty when the box shows only the "No
        /// camera" item.
        /// </summary>
        readonly List<string> monikers = new List<string>();
        readonly ListBox resultList = new ListBox();
        readonly Label statusLabel = new Label();
        readonly Button sweepButton = new Button();
        readonly string folder = System.IO.Path.Combine(Path.GetTempPath(), "RoboSharpAngle");
        /// <summary>
        /// Serialises writes to sweep.txt from the worker thread and from the UI thread.
        /// </summary>
        readonly object logGate = new object();
        /// <summary>
        /// Set on the UI thread and cleared by the worker's finally block. It blocks a second sweep
        /// from starting.
        /// </summary>
        bool sweeping;
        bool sweepCancel;

        /// <summary>
        /// Set by the host. A null SendLine drops commands silently, a null RobotIsBusy counts as
        /// idle, and a null RobotIsOpen fails the sweep.
        /// </summary>
        public Action<string> SendLine;
        public Func<bool> RobotIsOpen;
        public Func<bool> RobotIsBusy;

        public CameraPage()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(18, 22, 28);
            BuildUi();
            EnumerateCameras();
        }

        public void StartVideo()
        {
            // Guards the "No camera" placeholder, which sits at index 0 while monikers is empty.
            if (monikers.Count == 0 || cameraBox.SelectedIndex < 0 || cameraBox.SelectedIndex >= monikers.Count) { SetStatus("No camera"); return; }
            // Stops and waits for any running source before a new device is opened.
            StopPlayer(true);
            VideoCaptureDevice source = new VideoCaptureDevice(monikers[cameraBox.SelectedIndex]);
            player.VideoSource = source;
            player.Start();
            SetStatus("Camera on");
        }

        public void StopVideo()
        {
            // Also cancels a running sweep: the loop breaks and WaitIdle returns false.
            sweepCancel = true;
            StopPlayer(true);
        }

        void StopPlayer(bool keepSourceClear)
        {
            if (player.VideoSource == null) return;
            // Stop errors are ignored, so the source is still cleared afterwards.
            try { player.SignalToStop(); player.WaitForStop(); }
            catch (Exception) { }
            if (keepSourceClear) player.VideoSource = null;
        }

        public Task RunSweepAsync()
        {
            // A second call while a sweep runs returns a completed task and starts nothing.
            if (sweeping) return Task.FromResult(0);
            sweeping = true;
            sweepCancel = false;
            EnableSweep(false);
            // The work runs off the UI thread, so everything inside it must marshal UI access.
            return Task.Run(new Action(RunSweepWork));
        }

        void RunSweepWork()
        {
            List<double> commanded = new List<double>();
            List<double> seen = new List<double>();
            try
            {
                Directory.CreateDirectory(folder);
                // The START line overwrites the old log. Every Note after it appends.
                lock (logGate) File.WriteAllText(System.IO.Path.Combine(folder, "sweep.txt"), "START ruler zero, tip right, positive counterclockwise" + Environment.NewLine);
                ClearNotes();
                if (!EnsureCamera()) { Note("NO-FRAME camera has no picture"); Note("FAIL samples=0"); return; }
                if (RobotIsOpen == null || !RobotIsOpen()) { Note("NO-ROBOT connect Robot743 before the sweep"); Note("FAIL samples=0"); return; }

                // The three setup lines go out back to back. Only after that does WaitIdle give
                // the robot 2 s to become idle.
                SendMotion("M212 C1");
                SendMotion("G90");
                SendMotion("M211 S0");
                if (!WaitIdle(2000)) { Note("BUSY servo mode was not accepted"); Note("FAIL samples=0"); return; }

                // Runs from -135 to 135 in steps of 10, which is 28 positions. That count is
                // exactly what Finish requires, so any skipped position means FAIL.
                for (int c = -135; c <= 135; c += 10)
                {
                    if (sweepCancel) break;
                    // For example c = -135 gives "G0 C-135.0 F60".
                    string cmd = string.Format(System.Globalization.CultureInfo.InvariantCulture, "G0 C{0}.0 F60", c);
                    SendMotion(cmd);
                    // A position still busy after 2 s is logged and skipped with no reading.
                    if (!WaitIdle(2000)) { Note(c.ToString(System.Globalization.CultureInfo.InvariantCulture) + " BUSY"); continue; }
                    // The frame is grabbed 800 ms after the robot reports idle.
                    Thread.Sleep(800);
                    Bitmap current = FrameCopy();
                    string path = System.IO.Path.Combine(folder, "c_" + c.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".jpg");
                    if (current == null) { Note(c.ToString(System.Globalization.CultureInfo.InvariantCulture) + " NO-FRAME"); continue; }
                    // The frame is disposed even if saving throws.
                    try { AngleVision.SaveJpeg(current, path); } finally { current.Dispose(); }
                    SetStatus("Grok reading " + c.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    AngleRead read = AngleVision.Ask(path);
                    if (!read.HasAngle) { Note(string.Format(System.Globalization.CultureInfo.InvariantCulture, "cmd {0}  seen --  {1}  {2}", c, read.Error, path)); continue; }
                    commanded.Add(c);
                    seen.Add(read.Degrees);
                    // Delta is measured against the previous successful reading. It is 0 for the
                    // first one, and skipped positions are not counted.
                    double delta = seen.Count < 2 ? 0d : read.Degrees - seen[seen.Count - 2];
                    Note(string.Format(System.Globalization.CultureInfo.InvariantCulture, "cmd {0}  seen {1:0.0}  delta {2:0.0}  {3}", c, read.Degrees, delta, path));
                }
                // A cancelled sweep skips the evaluation entirely.
                if (sweepCancel) Note("FAIL stopped"); else Finish(commanded, seen);
            }
            catch (Exception ex) { Note("FAIL " + ex.Message); }
            finally { sweeping = false; EnableSweep(true); SetStatus(sweepCancel ? "Sweep stopped" : "Sweep done"); }
        }

        /// <summary>
        /// Stopping video here also cancels a sweep still running.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) StopVideo(); base.Dispose(disposing); }

        /// <summary>
        /// Docked controls are laid out from the last added to the first. The top bar and the list
        /// therefore claim their space before the player fills the rest.
        /// </summary>
        void BuildUi()
        {
            Panel top = new Panel();
            top.Dock = DockStyle.Top; top.Height = 72; top.BackColor = Color.FromArgb(28, 48, 66);
            cameraBox.DropDownStyle = ComboBoxStyle.DropDownList;
            cameraBox.Font = UiStyle.Face; cameraBox.Location = new Point(12, 16); cameraBox.Size = new Size(520, 40);
            Button start = new Button(); start.Text = "Start"; start.Font = UiStyle.FaceBold;
            start.Location = new Point(544, 12); start.Size = new Size(120, 48);
            start.Click += delegate { StartVideo(); };
            Button stop = new Button(); stop.Text = "Stop"; stop.Font = UiStyle.FaceBold;
            stop.Location = new Point(672, 12); stop.Size = new Size(120, 48);
            stop.Click += delegate { StopVideo(); SetStatus("Camera off"); };
            sweepButton.Text = "Sweep J6"; sweepButton.Font = UiStyle.FaceBold;
            sweepButton.Location = new Point(804, 12); sweepButton.Size = new Size(180, 48);
            sweepButton.Click += OnSweepClick;
            statusLabel.Font = UiStyle.Face; statusLabel.ForeColor = Color.White; statusLabel.AutoSize = false;
            statusLabel.Location = new Point(1000, 16); statusLabel.Size = new Size(520, 40); statusLabel.Text = "Camera";
            top.Controls.Add(cameraBox); top.Controls.Add(start); top.Controls.Add(stop); top.Controls.Add(sweepButton); top.Controls.Add(statusLabel);

            resultList.Dock = DockStyle.Bottom; resultList.Height = 220; resultList.Font = UiStyle.Mono;
            resultList.BackColor = Color.FromArgb(12, 16, 20); resultList.ForeColor = Color.FromArgb(220, 230, 220);

            player.Dock = DockStyle.Fill;
            player.BackColor = Color.Black;
            Controls.Add(player);
            Controls.Add(resultList);
            Controls.Add(top);
        }

        void EnumerateCameras()
        {
            monikers.Clear(); cameraBox.Items.Clear();
            try
            {
                // An exception during enumeration leaves the lists empty, which shows as "No
                // camera".
                FilterInfoCollection found = new FilterInfoCollection(FilterCategory.VideoInputDevice);
                for (int i = 0; i < found.Count; i++)
                {
                    monikers.Add(found[i].MonikerString);
                    // Shown as "1 : name", numbered from 1.
                    cameraBox.Items.Add((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + " : " + found[i].Name);
                }
            }
            catch (Exception) { }
            if (cameraBox.Items.Count == 0) { cameraBox.Items.Add("No camera"); cameraBox.SelectedIndex = 0; } else cameraBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The handler awaits the task, so an exception from the sweep reaches Note instead of
        /// being lost.
        /// </summary>
        async void OnSweepClick(object sender, EventArgs e)
        {
            try { await RunSweepAsync(); }
            catch (Exception ex) { Note("FAIL " + ex.Message); }
        }

        void SendMotion(string line)
        {
            if (SendLine != null) SendLine(line);
        }

        /// <summary>
        /// Polls every 50 ms, so a 2000 ms timeout allows about 40 polls. It returns false on
        /// cancel or timeout, and true at once when the robot is idle or no callback is set.
        /// </summary>
        bool WaitIdle(int timeoutMs)
        {
            int t = 0;
            while (RobotIsBusy != null && RobotIsBusy())
            {
                if (sweepCancel || t >= timeoutMs) return false;
                Thread.Sleep(50);
                t += 50;
            }
            return true;
        }

        bool EnsureCamera()
        {
            try
            {
                // Invoke runs StartVideo synchronously on the UI thread, because it reads
                // cameraBox and the player.
                Action start = new Action(delegate { if (!(player.VideoSource != null && player.IsRunning)) StartVideo(); });
                if (player.InvokeRequired) player.Invoke(start); else start();
            }
            catch (Exception) { return false; }
            // Waits up to 30 × 100 ms, about 3 s, for a first frame. The test copy is disposed at
            // once.
            for (int i = 0; i < 30; i++)
            {
                Bitmap current = FrameCopy();
                if (current != null) { current.Dispose(); return true; }
                Thread.Sleep(100);
            }
            return false;
        }

        Bitmap FrameCopy()
        {
            // Callers treat null as "no frame", and any exception also gives null.
            try { return player.GetCurrentVideoFrame(); }
            catch (Exception) { return null; }
        }

        void Finish(List<double> commanded, List<double> seen)
        {
            int n = seen.Count;
            // Needs a reading at every one of the 28 positions.
            if (n < 28) { Note(string.Format(System.Globalization.CultureInfo.InvariantCulture, "FAIL samples={0} need 28", n)); return; }
            // Travel is the last reading minus the first, so a sweep that ends where it started
            // gives near 0.
            double travel = seen[n - 1] - seen[0];
            double meanCommanded = 0d;
            double meanSeen = 0d;
            for (int i = 0; i < n; i++) { meanCommanded += commanded[i]; meanSeen += seen[i]; }
            meanCommanded /= n;
            meanSeen /= n;
            double sumSquares = 0d;
            double sumProducts = 0d;
            for (int i = 0; i < n; i++)
            {
                double dc = commanded[i] - meanCommanded;
                sumSquares += dc * dc;
                sumProducts += dc * (seen[i] - meanSeen);
            }
            // Least-squares slope of seen against commanded angle. Readings equal to commands give
            // exactly 1, and no spread in the commands gives 0.
            double slope = sumSquares > 0d ? sumProducts / sumSquares : 0d;
            double back = 0d;
            // Back is the largest drop between neighbouring readings, that is, the biggest step
            // backwards.
            for (int i = 1; i < n; i++)
            {
                double drop = seen[i - 1] - seen[i];
                if (drop > back) back = drop;
            }
            // PASS needs at least 150 degrees of travel, a slope between 0.5 and 1.2, and no
            // backward step over 25 degrees.
            string verdict = (travel >= 150d && slope >= 0.5 && slope <= 1.2 && back <= 25d) ? "PASS" : "FAIL";
            Note(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} samples={1} travel={2:0.0} slope={3:0.00} back={4:0.0}", verdict, n, travel, slope, back));
        }

        void EnableSweep(bool enabled)
        {
            if (IsDisposed) return;
            // BeginInvoke does not wait, so the button changes after this call returns.
            if (InvokeRequired) { BeginInvoke(new Action<bool>(EnableSweep), enabled); return; }
            sweepButton.Enabled = enabled;
        }

        void ClearNotes()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(ClearNotes)); return; }
            resultList.Items.Clear();
        }

        void Note(string line)
        {
            // The file is written even after disposal. Write errors are ignored.
            lock (logGate) try { Directory.CreateDirectory(folder); File.AppendAllText(System.IO.Path.Combine(folder, "sweep.txt"), line + Environment.NewLine); } catch (Exception) { }
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(ShowNote), line); return; }
            ShowNote(line);
        }

        void ShowNote(string line)
        {
            if (IsDisposed) return;
            resultList.Items.Add(line);
            // Scrolls so the newest line is visible.
            resultList.TopIndex = resultList.Items.Count - 1;
            SetStatus(line);
        }

        void SetStatus(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(SetStatus), text); return; }
            statusLabel.Text = text;
        }
    }
}
