/*
 * Drives MainForm end to end against StandIn.Board, on a link path unique to each test. It calls
 * private handlers and reads private fields through StandIn's reflection helpers. The form is
 * never shown: reading Handle creates its window, and Dispose stops the timers itself. Results
 * come from the log box text and from each joint slider's live label, polled with StandIn.Pump
 * under time limits.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class MovementTests : IDisposable
    {
        /// <summary>
        /// The GUID gives each test instance its own link path, so no two tests share one.
        /// </summary>
        private readonly string link = Path.Combine(StandIn.Temp, "tty743-" + Guid.NewGuid().ToString("N"));
        private readonly StandIn board;
        private readonly MainForm form;
        private readonly RobotSerial robot;
        private readonly RichTextBox log;

        public MovementTests()
        {
            board = StandIn.Board(link, null);
            form = new MainForm(new string[0]);
            // The value is not used; reading Handle creates the form's window without showing it.
            IntPtr handle = form.Handle;
            robot = (RobotSerial)StandIn.Field(form, "robot");
            log = (RichTextBox)StandIn.Field(form, "logBox");
            // Points and G-code are saved in the test folder, not in the Personal folder.
            foreach (string name in new string[] { "sequencePath", "gcodePath" })
                StandIn.SetField(form, name, Path.Combine(StandIn.Temp, name));
        }

        public void Dispose()
        {
            // The serial link closes before the board behind it is disposed.
            robot.Close();
            // The form was never shown, so it is never closed: stop its timers as OnFormClosed does.
            ((Timer)StandIn.Field(form, "pumpTimer")).Stop();
            ((System.Threading.Timer)StandIn.Field(form, "pumpThread")).Dispose();
            form.Dispose();
            board.Dispose();
        }

        private void Connect()
        {
            robot.Open(link);
            // Waits up to 3 s for the link to go idle after opening, so each test starts from a
            // quiet link.
            Assert.True(StandIn.Pump(() => !robot.IsBusy, 3000));
        }

        private string Act(string slider)
        {
            // A slider's live label shows text such as "act 90.0°".
            return ((Label)StandIn.Field(StandIn.Field(form, slider), "liveLabel")).Text;
        }

        [Fact]
        public void Home231ErectEndsErect()
        {
            Connect();
            StandIn.Call(form, "OnHome231Erect", null, EventArgs.Empty);
            // Passes only once the X home message is logged, the link is idle and J2 reads 90.0°.
            // J1 must then read 0.0° and Y must have homed too. The J2 text is the failure
            // message.
            Assert.True(StandIn.Pump(() => log.Text.Contains(">HOME: X DONE") && !robot.IsBusy && Act("j2") == "act 90.0°", 5000), Act("j2"));
            Assert.Equal("act 0.0°", Act("j1"));
            Assert.Contains(">HOME: Y DONE", log.Text);
        }

        [Fact]
        public void JogMovesTheJointAndThePulsePanelFollows()
        {
            Connect();
            JointSlider j2 = (JointSlider)StandIn.Field(form, "j2");
            // One jog step; the target is read back from ValueDeg rather than assumed.
            StandIn.Call(j2, "JogBy", 1);
            float target = j2.ValueDeg;
            Label count = ((Label[])StandIn.Field(form, "pulse743"))[1];
            // The second pulse label must move off "—" and "0". J2 travels as the Y axis, logged
            // with three decimals in the G0 line.
            Assert.True(StandIn.Pump(() => Act("j2") == string.Format(CultureInfo.InvariantCulture, "act {0:0.0}°", target) && count.Text != "—" && count.Text != "0", 3000), count.Text);
            Assert.Contains(string.Format(CultureInfo.InvariantCulture, "> G0 Y{0:0.000} F", target), log.Text);

            Button zero = FindButton(form, "M218");
            // OnClick is protected, so reflection fires the M218 button's click, after which the
            // count must return to "0".
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(zero, new object[] { EventArgs.Empty });
            Assert.True(StandIn.Pump(() => count.Text == "0", 3000), count.Text);
        }

        [Fact]
        public void GcodeRunHoldsAtM0AndWaitsForHomeDone()
        {
            RichTextBox gcode = (RichTextBox)StandIn.Field(form, "gcodeBox");
            Func<bool> paused = () => (bool)StandIn.Field(form, "gcodeHostPaused");

            StandIn.Call(form, "OnPlay", null, EventArgs.Empty);
            Assert.Contains("G-code Play: not connected", log.Text);

            Connect();
            // The program holds two moves, a home and another move.
            gcode.Text = "G90\nG17\nG0 X10 F40\nG28 S1 X0\nG0 X5 F40\n";
            StandIn.Call(form, "OnPlay", null, EventArgs.Empty);
            // The run stops after the first move. Another 500 ms must leave it paused with the G28
            // line unsent.
            Assert.True(StandIn.Pump(paused, 3000));
            StandIn.Pump(() => false, 500);
            Assert.True(paused());
            Assert.DoesNotContain("G28 running", log.Text);

            StandIn.Call(form, "OnResumeGcode", null, EventArgs.Empty);
            // After the resume, the run waits for home, continues on HOME DONE, then pauses after
            // the next move.
            Assert.True(StandIn.Pump(() => (bool)StandIn.Field(form, "gcodeWaitHome"), 3000));
            Assert.True(StandIn.Pump(() => log.Text.Contains("HOME DONE — G-code continues"), 3000));
            Assert.True(StandIn.Pump(paused, 3000));
            Assert.Contains(">HOME: X DONE", log.Text);

            StandIn.Call(form, "OnResumeGcode", null, EventArgs.Empty);
            // A negative playIndex marks the end of the run, after which the run button is enabled
            // again.
            Assert.True(StandIn.Pump(() => (int)StandIn.Field(form, "playIndex") < 0, 3000));
            Assert.True(((Button)StandIn.Field(form, "gcodeRunButton")).Enabled);
            // M0 follows the moves only (G17 is no move), and no empty line is added.
            Assert.Equal("G90\nG17\nG0 X10 F40\nM0\nG28 S1 X0\nG0 X5 F40\nM0\n", gcode.Text.Replace("\r", ""));
        }

        [Fact]
        public void PointPlaySendsEachPointAndItsDwell()
        {
            RichTextBox points = (RichTextBox)StandIn.Field(form, "poseBox");
            ((NumericUpDown)StandIn.Field(form, "dwellBox")).Value = 0.2m;
            points.Text = "P1  J1=10.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\nP2  J1=20.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\n";

            StandIn.Call(form, "OnPlayPoses", null, EventArgs.Empty);
            Assert.Contains("Point Play: not connected", log.Text);

            Connect();
            StandIn.Call(form, "OnPlayPoses", null, EventArgs.Empty);
            // A negative posePlayIndex ends point play, and the link must also be idle.
            Assert.True(StandIn.Pump(() => (int)StandIn.Field(form, "posePlayIndex") < 0 && !robot.IsBusy, 5000));
            string text = log.Text;
            int first = text.IndexOf("> G0 X10.000 ", StringComparison.Ordinal);
            int second = text.IndexOf("> G0 X20.000 ", StringComparison.Ordinal);
            Assert.True(first >= 0 && second > first, text);
            // Each point's dwell follows it: one G4 between the two moves and one after the
            // second.
            Assert.Contains("> G4 P200", text.Substring(first, second - first));
            Assert.Contains("> G4 P200", text.Substring(second));
            // J1 travels as X, so the last point leaves J1 at 20.
            Assert.Equal("act 20.0°", Act("j1"));
        }

        [Fact]
        public void AWholePointLineSelectedEndsBeforeTheNextLine()
        {
            RichTextBox points = (RichTextBox)StandIn.Field(form, "poseBox");
            points.Text = "P1  J1=10.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\nP2  J1=20.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\n" +
                "P3  J1=30.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\n";
            // P2 marked as a whole line, up to the start of P3, as RememberPoseMark keeps it.
            int start = points.GetFirstCharIndexFromLine(1);
            points.Select(start, 0);
            StandIn.SetField(form, "poseMarkStart", start);
            StandIn.SetField(form, "poseMarkLen", points.GetFirstCharIndexFromLine(2) - start);
            // P2 is the second line, so the selected order is index 1.
            Assert.Equal(new int[] { 1 }, StandIn.Call(form, "SelectedPoseOrder"));

            // Delete takes the point's line and adds no empty line.
            StandIn.Call(form, "OnDeletePose", null, EventArgs.Empty);
            Assert.Equal("P1  J1=10.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\nP3  J1=30.000  J2=0.000  J3=0.000  J4=0.000  G=0.000  F=40.000\n",
                points.Text.Replace("\r", ""));
        }

        [Fact]
        public void ShutdownClosesAndSavesLikeTheCloseButton()
        {
            // The settings file is deleted first, so its presence afterwards shows the shutdown
            // close saved it; Cancel must stay false.
            File.Delete(AppSettings.FilePath());
            FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            StandIn.Call(form, "OnFormClosing", closing);
            Assert.False(closing.Cancel);
            Assert.True(File.Exists(AppSettings.FilePath()));
        }

        [Fact]
        public void JogFileLinesAreSent()
        {
            Connect();
            // The form picks up this temp file and logs its line with a "jog-file" prefix, and Z
            // moves J3 to 7.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "RoboSharpJog.txt"), "G0 Z7 F40\n");
            Assert.True(StandIn.Pump(() => log.Text.Contains("jog-file G0 Z7 F40") && Act("j3") == "act 7.0°", 3000), log.Text);
        }

        /// <summary>
        /// Depth-first search that returns the first button with exactly this text, or null when
        /// none exists below parent.
        /// </summary>
        private static Button FindButton(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                Button found = child as Button;
                if (found == null || found.Text != text)
                    found = FindButton(child, text);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
