/*
 * Puts a board into USB DFU mode and reflashes it with the programmer CLI, showing progress in a
 * small log window. EnterDfu finds the board's CDC serial port, or for the H743 the already-open
 * robot link, and sends the M997 line over it. Run does not send M997 itself: it only waits for a
 * DFU device, so the board must already be in DFU mode, for example through EnterDfu. Run's
 * background thread checks that the image and CLI exist, polls USB until a DFU device appears,
 * writes the image, then posts the result and the caller's callback back to the UI thread. Every
 * CLI call goes through RunCliCapture, which merges stdout and stderr into one buffer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RoboSharpControl
{
    internal static class DfuUpdate
    {
        /// <summary>
        /// Gives the name used in window titles and error texts; any value other than H743 is
        /// treated as the F407.
        /// </summary>
        public static string BoardTitle(DfuBoard board)
        {
            return board == DfuBoard.H743 ? "H743 Control" : "F407 Monitor";
        }

        /// <summary>
        /// Returns the first existing image among five candidates, checked in order: the firmware
        /// folder beside the executable, the same folder two levels up, a build-check folder three
        /// levels up, and two fixed absolute paths. When none exists it still returns the first
        /// candidate, so the caller gets a usable path and RunCore later reports the file as
        /// missing.
        /// </summary>
        public static string DefaultBinPath(DfuBoard board)
        {
            string name = board == DfuBoard.H743 ? "RoboGrok_H743.dfu" : "RoboGrok_F407.dfu";
            // The third candidate swaps this name's extension to .dfu, while the last keeps it as
            // .bin, which RunCore writes at an explicit address.
            string legacyBin = board == DfuBoard.H743 ? "H743.bin" : "F407.bin";
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "firmware", name),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "firmware", name)),
                Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "firmware", "_buildcheck", legacyBin.Replace(".bin", ".dfu"))),
                Path.Combine(@"C:\Users\garvinia\Documents\GitHub\Robo_Grok_Core\H743\host\RoboSharpControl\firmware", name),
                Path.Combine(@"C:\Users\garvinia\Documents\GitHub\Robo_Grok_Core\H743\firmware\_buildcheck", legacyBin)
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }
            return Path.Combine(baseDir, "firmware", name);
        }

        /// <summary>
        /// Tries the path in the STM32_PROGRAMMER_CLI environment variable first, then two default
        /// install folders. An unset variable becomes an empty string, which File.Exists rejects.
        /// Returns null when nothing is found.
        /// </summary>
        public static string FindCli()
        {
            string[] candidates =
            {
                Environment.GetEnvironmentVariable("STM32_PROGRAMMER_CLI") ?? "",
                @"C:\Program Files\STMicroelectronics\STM32Cube\STM32CubeProgrammer\bin\STM32_Programmer_CLI.exe",
                @"C:\Program Files (x86)\STMicroelectronics\STM32Cube\STM32CubeProgrammer\bin\STM32_Programmer_CLI.exe"
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    return candidates[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null on success or an error text. It only sends the command and does not wait
        /// for the board to come back as a DFU device; RunCore's polling covers that wait.
        /// </summary>
        public static string EnterDfu(DfuBoard board, RobotSerial robot)
        {
            string portName = FindCdcPort(board, robot);
            if (string.IsNullOrEmpty(portName))
            {
                return "No " + BoardTitle(board) + " COM port";
            }
            SendM997(board, portName, robot);
            return null;
        }

        /// <summary>
        /// Shows the log window modelessly and returns at once. RunCore runs on a background thread
        /// so the UI stays responsive during a write that may take minutes, and the background flag
        /// lets the process exit without waiting for it.
        /// </summary>
        public static void Run(Form owner, DfuBoard board, string binPath, Action onFinished)
        {
            DfuLogForm log = new DfuLogForm(BoardTitle(board));
            log.Show(owner);
            Thread worker = new Thread(delegate()
            {
                string error = RunCore(log, binPath);
                try
                {
                    // MarkDone and onFinished touch controls, so they are marshalled to the log
                    // form's UI thread. If the log window is already gone, BeginInvoke throws and
                    // the catch posts onFinished through the owner form instead, so the callback
                    // still runs; a failure there is ignored.
                    log.BeginInvoke(new Action(delegate()
                    {
                        if (string.IsNullOrEmpty(error))
                        {
                            log.MarkDone("DFU finished. Reconnect COM when the CDC name is back.");
                        }
                        else
                        {
                            log.MarkDone("DFU failed: " + error);
                        }
                        if (onFinished != null)
                        {
                            onFinished();
                        }
                    }));
                }
                catch
                {
                    try
                    {
                        if (onFinished != null)
                        {
                            owner.BeginInvoke(onFinished);
                        }
                    }
                    catch
                    {
                    }
                }
            });
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// Returns null on success or a short error text; all other detail goes to the log. Order
        /// matters: the cheap file checks come first, then up to 15 USB probes one second apart,
        /// each allowed 12 s. The write, allowed 180 s, starts only after a DFU device has been
        /// seen.
        /// </summary>
        private static string RunCore(DfuLogForm log, string binPath)
        {
            if (string.IsNullOrEmpty(binPath) || !File.Exists(binPath))
            {
                return "bin file not found";
            }
            string cli = FindCli();
            if (string.IsNullOrEmpty(cli))
            {
                return "STM32_Programmer_CLI.exe not found (install STM32CubeProgrammer)";
            }

            log.Append("Image  " + binPath);
            log.Append("CLI    " + cli);
            log.Append("Waiting for STM32 DFU (0483:DF11)...");

            bool found = false;
            string probeText = "";
            for (int attempt = 0; attempt < 15; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(1000);
                }
                StringBuilder probe = new StringBuilder();
                // The probe's return value is ignored and only its text is scanned, so a probe
                // that times out or fails counts as a miss and the loop retries.
                RunCliCapture(cli, "-l usb", probe, 12000);
                probeText = probe.ToString();
                if (LooksLikeDfu(probeText))
                {
                    found = true;
                    log.Append(probeText.Trim());
                    break;
                }
            }
            if (!found)
            {
                // On failure only the last probe's output is logged, to show what the CLI could
                // see.
                if (!string.IsNullOrEmpty(probeText))
                {
                    log.Append(probeText.Trim());
                }
                return "No STM32 DFU device. M997 firmware may not be on this board yet.";
            }

            string args;
            // A .dfu file carries its own target address, so none is passed. Any other file is
            // treated as a raw binary and written at 0x08000000. The path is quoted so spaces
            // survive.
            if (binPath.EndsWith(".dfu", StringComparison.OrdinalIgnoreCase))
            {
                log.Append("Programming DFU image (address inside file, soap bank kept)");
                args = "-c port=usb1 -w \"" + binPath + "\" -v -rst";
            }
            else
            {
                log.Append("Programming 0x08000000 (app image only, soap bank kept)");
                args = "-c port=usb1 -w \"" + binPath + "\" 0x08000000 -v -rst";
            }

            StringBuilder output = new StringBuilder();
            bool ok = RunCliCapture(cli, args, output, 180000);
            // Output is logged on both paths; on failure it holds the CLI's messages or the
            // timeout or exception text added by RunCliCapture.
            if (!ok)
            {
                log.Append(output.ToString().Trim());
                return "STM32_Programmer_CLI write failed";
            }
            log.Append(output.ToString().Trim());
            return null;
        }

        /// <summary>
        /// Case-insensitive substring test on the probe output; any one of the four markers counts
        /// as a DFU device. Null or empty text, for example when the CLI printed nothing, is a
        /// miss.
        /// </summary>
        private static bool LooksLikeDfu(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            if (text.IndexOf("DF11", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("BOOTLOADER", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("Device in DFU", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (text.IndexOf("USB1", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Takes the first listed port that PortChoice accepts for this board. For the H743 only,
        /// when no port matches but the robot link is open, it returns the marker "open". Under
        /// those same conditions SendM997 takes the robot branch, so the marker is not opened as a
        /// port name. Otherwise it returns null.
        /// </summary>
        private static string FindCdcPort(DfuBoard board, RobotSerial robot)
        {
            System.Collections.Generic.List<PortChoice> ports = PortChoice.List();
            for (int i = 0; i < ports.Count; i++)
            {
                if (board == DfuBoard.H743)
                {
                    if (PortChoice.IsRobot743(ports[i])) return ports[i].PortName;
                }
                else
                {
                    if (PortChoice.IsRobot407(ports[i])) return ports[i].PortName;
                }
            }
            if (board == DfuBoard.H743 && robot != null && robot.IsOpen)
            {
                return "open";
            }
            return null;
        }

        /// <summary>
        /// For the H743 with an open robot link, the command goes through that link, which is then
        /// closed so the connection is released before the board changes mode. Otherwise a
        /// temporary 115200 8N1 port is opened only to write the line, then closed.
        /// </summary>
        private static void SendM997(DfuBoard board, string portName, RobotSerial robot)
        {
            if (board == DfuBoard.H743 && robot != null && robot.IsOpen)
            {
                robot.SendImmediate("M997");
                Thread.Sleep(120);
                robot.Close();
                return;
            }
            using (SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One))
            {
                port.NewLine = "\n";
                port.ReadTimeout = 200;
                port.WriteTimeout = 500;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.Open();
                port.Write("M997\n");
                Thread.Sleep(120);
                port.Close();
            }
        }

        /// <summary>
        /// Runs the CLI hidden with both streams redirected and gathered line by line into output.
        /// Returns true only when the process exits within timeoutMs with exit code 0. On timeout
        /// it kills the process and appends "CLI timeout"; any exception, such as a failed start,
        /// is appended as its message and reported as false.
        /// </summary>
        private static bool RunCliCapture(string cli, string args, StringBuilder output, int timeoutMs)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = cli;
            info.Arguments = args;
            info.WorkingDirectory = Path.GetDirectoryName(cli);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;

            try
            {
                using (Process proc = new Process())
                {
                    proc.StartInfo = info;
                    proc.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            // The data events fire on thread-pool threads, possibly at the same
                            // time for both streams, hence the lock around the shared builder.
                            lock (output)
                            {
                                output.AppendLine(e.Data);
                            }
                        }
                    };
                    proc.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null)
                        {
                            lock (output)
                            {
                                output.AppendLine(e.Data);
                            }
                        }
                    };
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                    if (!proc.WaitForExit(timeoutMs))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch
                        {
                        }
                        output.AppendLine("CLI timeout");
                        return false;
                    }
                    // The parameterless wait after the timed one lets the asynchronous output
                    // handlers finish, so the buffer is complete before the caller reads it.
                    proc.WaitForExit();
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                output.AppendLine(ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Log window for one DFU run. The Close button stays disabled until MarkDone, so the run can't
    /// be dismissed through it while it is in progress.
    /// </summary>
    internal sealed class DfuLogForm : Form
    {
        private readonly TextBox logBox;
        private readonly Button closeButton;
        private readonly Label statusLabel;

        public DfuLogForm(string title)
        {
            this.Text = "DFU  " + title;
            this.Width = 760;
            this.Height = 480;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = UiStyle.Face;

            logBox = new TextBox();
            logBox.Multiline = true;
            logBox.ReadOnly = true;
            logBox.ScrollBars = ScrollBars.Both;
            logBox.WordWrap = false;
            logBox.Dock = DockStyle.Fill;
            logBox.Font = UiStyle.Mono;
            logBox.BackColor = System.Drawing.Color.FromArgb(16, 28, 40);
            logBox.ForeColor = System.Drawing.Color.FromArgb(220, 230, 236);

            closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Dock = DockStyle.Right;
            closeButton.Width = 140;
            closeButton.Enabled = false;
            closeButton.Click += delegate
            {
                this.Close();
            };

            statusLabel = new Label();
            statusLabel.Text = "Programming...";
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            statusLabel.Padding = new Padding(8, 0, 0, 0);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 48;
            bottom.Controls.Add(statusLabel);
            bottom.Controls.Add(closeButton);

            // The fill log box is added before the bottom panel so the panel docks first and the
            // log takes the remaining space; inside the panel the label and button follow the same
            // rule.
            this.Controls.Add(logBox);
            this.Controls.Add(bottom);
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns without waiting. Empty text and a disposed form are ignored. An
        /// InvalidOperationException from BeginInvoke, for example when the window handle doesn't
        /// exist yet, drops the line.
        /// </summary>
        public void Append(string text)
        {
            if (string.IsNullOrEmpty(text) || this.IsDisposed)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate() { this.Append(text); }));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            logBox.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// Not marshalled, so it must run on the UI thread; Run calls it from inside BeginInvoke.
        /// </summary>
        public void MarkDone(string status)
        {
            statusLabel.Text = status;
            closeButton.Enabled = true;
        }
    }
}
