/*
 * Runs the firmware update path end to end. EnterDfu is given the open serial link, then
 * DfuUpdate.Run flashes a DfuSe image while STM32_PROGRAMMER_CLI points at a stub under
 * StandIn.Root. The status text of the log window that Run opens is read back. The constructor
 * calls StandIn.Isolate and sets that variable before every test. The flashed bytes end up in
 * StandIn.Temp/dfu/H743.flash, which the tests compare with the payload.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class DfuTests
    {
        public DfuTests()
        {
            StandIn.Isolate();
            Environment.SetEnvironmentVariable("STM32_PROGRAMMER_CLI", Path.Combine(StandIn.Root, "stubs", "STM32_Programmer_CLI"));
        }

        [Fact]
        public void FlashWritesTheImageAndBringsTheBoardBack()
        {
            byte[] app = Encoding.ASCII.GetBytes("RoboGrok H743 firmware image");
            string image = Path.Combine(StandIn.Temp, "RoboGrok_H743.dfu");
            File.WriteAllBytes(image, DfuSe(app));
            string link = Path.Combine(StandIn.Temp, "tty743-dfu");
            using (StandIn board = StandIn.Board(link, null))
            using (RobotSerial robot = new RobotSerial())
            {
                robot.Open(link);
                // The link must be idle before EnterDfu, which returns null on success and leaves
                // the link closed.
                Assert.True(StandIn.Pump(() => !robot.IsBusy, 3000));
                Assert.Null(DfuUpdate.EnterDfu(DfuBoard.H743, robot));
                Assert.False(robot.IsOpen);

                Assert.Equal("DFU finished. Reconnect COM when the CDC name is back.", RunDfu(image));
                // The flash holds only the payload; the DfuSe prefix, target header and suffix are
                // gone.
                Assert.Equal(app, File.ReadAllBytes(Path.Combine(StandIn.Temp, "dfu", "H743.flash")));

                robot.Open(link);
                Assert.True(StandIn.Pump(() => robot.LastIdent.StartsWith(">Hy: Robot743", StringComparison.Ordinal), 3000));

                // The log window closed while the worker runs: the program stays up and the flash goes on.
                File.WriteAllBytes(image, DfuSe(Encoding.ASCII.GetBytes("RoboGrok H743 firmware image 2")));
                Assert.Null(DfuUpdate.EnterDfu(DfuBoard.H743, robot));
                using (Form owner = new Form())
                {
                    owner.Show();
                    bool finished = false;
                    DfuUpdate.Run(owner, DfuBoard.H743, image, delegate { finished = true; });
                    // Closing the log window right after Run returns must not stop the worker. The
                    // finished callback still runs, the second image lands and no dfu-mode marker
                    // remains.
                    owner.OwnedForms[0].Close();
                    string dfu = Path.Combine(StandIn.Temp, "dfu");
                    Assert.True(StandIn.Pump(() => finished, 30000));
                    Assert.Equal("RoboGrok H743 firmware image 2", File.ReadAllText(Path.Combine(dfu, "H743.flash")));
                    Assert.False(File.Exists(Path.Combine(dfu, "H743.dfu-mode")));
                }
            }
        }

        [Fact]
        public void MissingImageFails()
        {
            Assert.Equal("DFU failed: bin file not found", RunDfu(Path.Combine(StandIn.Temp, "none.dfu")));
        }

        [Fact]
        public void CliOutputIsReadToTheEnd()
        {
            StringBuilder output = new StringBuilder();
            MethodInfo capture = typeof(DfuUpdate).GetMethod("RunCliCapture", BindingFlags.NonPublic | BindingFlags.Static);
            // RunCliCapture is private, hence the reflection call. Its arguments are the program,
            // the argument string, the output buffer and a 12000 ms limit, and seq prints 20000
            // lines.
            Assert.True((bool)capture.Invoke(null, new object[] { "/usr/bin/seq", "1 20000", output, 12000 }));
            // Carriage returns are dropped so the check ignores line endings. The final "20000"
            // line shows the output was read to the end.
            Assert.EndsWith("\n20000\n", output.ToString().Replace("\r", ""));
        }

        private static string RunDfu(string image)
        {
            using (Form owner = new Form())
            {
                owner.Show();
                bool finished = false;
                DfuUpdate.Run(owner, DfuBoard.H743, image, delegate { finished = true; });
                Assert.True(StandIn.Pump(() => finished, 60000));
                Form log = owner.OwnedForms[0];
                // The status is the first child of the log window's second control, so reordering
                // that window's controls breaks this lookup.
                string status = log.Controls[1].Controls[0].Text;
                log.Close();
                return status;
            }
        }

        // A DfuSe file: prefix, one target with one element at 0x08000000, UFD suffix.
        private static byte[] DfuSe(byte[] app)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter w = new BinaryWriter(body);
            w.Write(Encoding.ASCII.GetBytes("Target"));
            w.Write((byte)0);
            // After "Target" and the alternate-setting byte, a zero name flag and a 255-byte empty
            // name make the target prefix 274 bytes.
            w.Write(0);
            w.Write(new byte[255]);
            // The target size counts the 8-byte element header plus the data, so a 28-byte payload
            // gives 36.
            w.Write(app.Length + 8);
            w.Write(1);
            w.Write(0x08000000);
            w.Write(app.Length);
            w.Write(app);
            MemoryStream file = new MemoryStream();
            BinaryWriter f = new BinaryWriter(file);
            f.Write(Encoding.ASCII.GetBytes("DfuSe"));
            f.Write((byte)1);
            // The prefix size field is the body plus the 11-byte file prefix ("DfuSe", version,
            // this size, target count). For a 28-byte payload that is 274 + 36 + 11 = 321; the
            // suffix is not counted.
            f.Write((int)body.Length + 11);
            f.Write((byte)1);
            f.Write(body.ToArray());
            // Twelve suffix bytes are written as they stand. The last of them, 16, is the suffix
            // length, which the four zero bytes written after it complete.
            f.Write(new byte[] { 0xFF, 0xFF, 0x11, 0xDF, 0x83, 0x04, 0x1A, 0x01, (byte)'U', (byte)'F', (byte)'D', 16 });
            f.Write(0);
            return file.ToArray();
        }
    }
}
