/*
 * Checks RobotSerial against StandIn.Board on a link path unique to each test. It covers the ident
 * exchange, the queue held behind an unanswered M0, Resume, Abort and SendImmediate. G0 X moves
 * show up as J1 in PositionReceived.
 */
using System;
using System.IO;
using System.Threading;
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
                // NaN marks that no position has arrived yet; any report replaces it.
                float j1 = float.NaN;
                robot.PositionReceived += delegate(ArmKinematics.Pose pose) { j1 = pose.J1Deg; };
                robot.Open(link);
                Assert.True(StandIn.Pump(() => robot.LastIdent.StartsWith(">Hy: Robot743", StringComparison.Ordinal) && !robot.IsBusy, 3000));

                // M0 holds the ACK, so the next line waits in the queue until Resume.
                robot.EnqueueLine("M0");
                robot.EnqueueLine("G0 X5 F40");
                // A fixed 400 ms wait. One queued line and no position show the G0 waiting behind
                // M0.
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
                // Abort clears the queue and the busy state at once, with no wait.
                Assert.Equal(0, robot.QueuedCount);
                Assert.False(robot.IsBusy);
                robot.EnqueueLine("G0 X7");
                Assert.True(StandIn.Pump(() => j1 == 7f, 3000));

                // A line sent at once holds the queue until its ACK, as a queued line does.
                robot.SendImmediate("M0");
                // Held until Resume, after which J1 reaches 3.
                robot.EnqueueLine("G0 X3 F40");
                Thread.Sleep(400);
                Assert.Equal(1, robot.QueuedCount);
                robot.Resume();
                Assert.True(StandIn.Pump(() => j1 == 3f && !robot.IsBusy, 3000));
            }
        }
    }
}
