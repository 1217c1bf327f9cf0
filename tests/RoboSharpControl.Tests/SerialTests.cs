using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class SerialTests : IDisposable
    {
        private readonly string link = Path.Combine(StandIn.Temp, "tty743-" + Guid.NewGuid().ToString("N"));
        private readonly StandIn board;

        public SerialTests()
        {
            board = StandIn.Board(link, null);
        }

        public void Dispose()
        {
            board.Dispose();
        }

        [Fact]
        public void RobotSerialTalksToTheBoard()
        {
            using (RobotSerial robot = new RobotSerial())
            {
                float j1 = float.NaN;
                robot.PositionReceived += delegate(ArmKinematics.Pose pose) { j1 = pose.J1Deg; };
                robot.Open(link);
                Assert.True(StandIn.Pump(() => robot.LastIdent.StartsWith(">Hy: Robot743", StringComparison.Ordinal) && !robot.IsBusy, 3000));

                // M0 holds the ACK, so the next line waits in the queue until Resume.
                robot.EnqueueLine("M0");
                robot.EnqueueLine("G0 X5 F40");
                Thread.Sleep(400);
                Assert.Equal(1, robot.QueuedCount);
                Assert.True(float.IsNaN(j1));
                robot.Resume();
                Assert.True(StandIn.Pump(() => j1 == 5f && !robot.IsBusy, 3000));

                // Abort drops the queue and ends the hold.
                robot.EnqueueLine("M0");
                robot.EnqueueLine("G0 X1");
                robot.EnqueueLine("G0 X2");
                robot.Abort();
                Assert.Equal(0, robot.QueuedCount);
                Assert.False(robot.IsBusy);
                robot.EnqueueLine("G0 X7");
                Assert.True(StandIn.Pump(() => j1 == 7f, 3000));
            }
        }

        [Fact]
        public void GcodeRunHoldsAtM0AndWaitsForHomeDone()
        {
            using (MainForm form = new MainForm(new string[0]))
            {
                IntPtr handle = form.Handle;
                RobotSerial robot = (RobotSerial)StandIn.Field(form, "robot");
                RichTextBox gcode = (RichTextBox)StandIn.Field(form, "gcodeBox");
                RichTextBox log = (RichTextBox)StandIn.Field(form, "logBox");
                Func<bool> paused = () => (bool)StandIn.Field(form, "gcodeHostPaused");

                StandIn.Call(form, "OnPlay", null, EventArgs.Empty);
                Assert.Contains("G-code Play: not connected", log.Text);

                robot.Open(link);
                Assert.True(StandIn.Pump(() => !robot.IsBusy, 3000));
                gcode.Text = "G90\nG0 X10 F40\nG28 S1 X0\nG0 X5 F40\n";
                StandIn.Call(form, "OnPlay", null, EventArgs.Empty);
                Assert.True(StandIn.Pump(paused, 3000));
                StandIn.Pump(() => false, 500);
                Assert.True(paused());
                Assert.DoesNotContain("G28 running", log.Text);

                StandIn.Call(form, "OnResumeGcode", null, EventArgs.Empty);
                Assert.True(StandIn.Pump(() => (bool)StandIn.Field(form, "gcodeWaitHome"), 3000));
                Assert.True(StandIn.Pump(() => log.Text.Contains("HOME DONE — G-code continues"), 3000));
                Assert.True(StandIn.Pump(paused, 3000));
                Assert.Contains(">HOME: X DONE", log.Text);

                StandIn.Call(form, "OnResumeGcode", null, EventArgs.Empty);
                Assert.True(StandIn.Pump(() => (int)StandIn.Field(form, "playIndex") < 0, 3000));
                Assert.True(((Button)StandIn.Field(form, "gcodeRunButton")).Enabled);
                robot.Close();
                StandIn.Stop(form);
            }
        }
    }
}
