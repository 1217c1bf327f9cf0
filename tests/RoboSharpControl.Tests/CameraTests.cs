/*
 * Checks the angle reader against StandIn.Vision, and the camera page's J6 sweep with and without
 * a robot and picture. xUnit builds a new instance per test, so each test gets its own
 * StandIn.Vision and a non-empty XAI_API_KEY. Dispose clears ROBOSHARP_CAMERA again. A sweep
 * reports through sweep.txt in the temp RoboSharpAngle folder, and its last line is the verdict
 * the tests compare.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class CameraTests : IDisposable
    {
        private readonly StandIn vision = StandIn.Vision();
        private readonly string sweepFile = Path.Combine(Path.GetTempPath(), "RoboSharpAngle", "sweep.txt");

        public CameraTests()
        {
            Environment.SetEnvironmentVariable("XAI_API_KEY", "test-key");
        }

        public void Dispose()
        {
            vision.Dispose();
            Environment.SetEnvironmentVariable("ROBOSHARP_CAMERA", null);
        }

        [Fact]
        public void AngleVisionReadsThePointerAndNeedsAKey()
        {
            string path = Path.Combine(StandIn.Temp, "pointer.jpg");
            using (Bitmap picture = new Bitmap(640, 480))
            using (Graphics g = Graphics.FromImage(picture))
            using (Pen pen = new Pen(Color.Black, 9f))
            {
                g.Clear(Color.White);
                double a = 40.0 * Math.PI / 180.0;
                // Draws a 170 px pointer from the centre at 40°. Y is subtracted because image y
                // grows downward, so the drawn angle is counterclockwise-positive as the question
                // expects. The check below allows ±2°.
                g.DrawLine(pen, 320f, 240f, 320f + 170f * (float)Math.Cos(a), 240f - 170f * (float)Math.Sin(a));
                Directory.CreateDirectory(StandIn.Temp);
                AngleVision.SaveJpeg(picture, path);
            }
            AngleRead read = AngleVision.Ask(path);
            Assert.True(read.HasAngle, read.Error);
            Assert.InRange(read.Degrees, 38.0, 42.0);

            // With the key cleared, Ask stops before any request and its error names the variable.
            Environment.SetEnvironmentVariable("XAI_API_KEY", null);
            read = AngleVision.Ask(path);
            Assert.False(read.HasAngle);
            Assert.Contains("XAI_API_KEY", read.Error);
        }

        [Fact]
        public void SweepOfJ6PassesWithTheBoardCameraAndVision()
        {
            string picture = Path.Combine(StandIn.Temp, "j6.png");
            string link = Path.Combine(StandIn.Temp, "tty743-sweep");
            using (StandIn board = StandIn.Board(link, picture))
            using (RobotSerial robot = new RobotSerial())
            {
                Environment.SetEnvironmentVariable("ROBOSHARP_CAMERA", picture);
                robot.Open(link);
                string last = RunSweep(robot);
                // The verdict line must report 28 samples, and a JPEG for the -45 sample is
                // expected beside sweep.txt.
                Assert.StartsWith("PASS samples=28 ", last);
                Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "RoboSharpAngle", "c_-45.jpg")));
            }
        }

        [Fact]
        public void SweepWithoutCameraFails()
        {
            // With no robot and no ROBOSHARP_CAMERA, the sweep records zero samples and writes a
            // NO-FRAME line to the file.
            Assert.Equal("FAIL samples=0", RunSweep(null));
            Assert.Contains("NO-FRAME camera has no picture", File.ReadAllText(sweepFile));
        }

        /// <summary>
        /// Hosts the page in a shown form and wires the robot delegates only when a robot is given.
        /// It waits up to 120 s for the sweep task, stops the video, then returns the file's last
        /// line.
        /// </summary>
        private string RunSweep(RobotSerial robot)
        {
            using (Form host = new Form())
            using (CameraPage page = new CameraPage())
            {
                host.Controls.Add(page);
                host.Show();
                if (robot != null)
                {
                    page.SendLine = robot.EnqueueLine;
                    page.RobotIsOpen = () => robot.IsOpen;
                    page.RobotIsBusy = () => robot.IsBusy;
                }
                Task sweep = page.RunSweepAsync();
                Assert.True(StandIn.Pump(() => sweep.IsCompleted, 120000));
                page.StopVideo();
                string[] lines = File.ReadAllLines(sweepFile);
                return lines[lines.Length - 1];
            }
        }
    }
}
