/*
 * Tests that app settings, axis settings and arm lengths survive a round trip through their files,
 * and that the settings page turns an axis array into an ordered batch of M-code lines. The
 * constructor runs before each test, sending settings files into the run's temp folder and setting
 * fixed arm lengths, so results do not depend on the machine or on earlier tests. The arm lengths
 * are shared static state, which is why the axis test puts the upper arm back to 320 mm and saves
 * it before it ends.
 */
using System;
using System.IO;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            StandIn.Isolate();
            // These five lengths reappear in the expected M665 line as S780 Z190 A320 B230 C40, so
            // changing them means changing that assertion too.
            ArmKinematics.ApplyLengths(780f, 190f, 320f, 230f, 40f);
        }

        [Fact]
        public void AppSettingsComeBackAndTheDwellStaysInTheBoxRange()
        {
            AppSettings saved = new AppSettings();
            saved.WindowX = 12;
            saved.WindowY = 34;
            saved.WindowW = 1500;
            saved.WindowH = 800;
            saved.LastPort = "/dev/ttyACM_Robot743";
            saved.SplitDistances = "560,280,400";
            saved.PlayDwellSec = 2.5f;
            saved.Save();
            AppSettings loaded = AppSettings.Load();
            Assert.Equal(new object[] { 12, 34, 1500, 800, "/dev/ttyACM_Robot743", "560,280,400", 2.5f },
                new object[] { loaded.WindowX, loaded.WindowY, loaded.WindowW, loaded.WindowH, loaded.LastPort, loaded.SplitDistances, loaded.PlayDwellSec });

            // 99 s is above the allowed range, and the dwell must come back capped at 30 s.
            saved.PlayDwellSec = 99f;
            saved.Save();
            Assert.Equal(30f, AppSettings.Load().PlayDwellSec);
        }

        [Fact]
        public void AxisAndArmFilesComeBack()
        {
            AxisConfig[] axes = AxisConfig.Defaults();
            axes[1].PulsesPerUnit = 123.5f;
            axes[5].DriveMode = 1;
            axes[5].ServoZeroUs = 1450f;
            axes[0].HomeOffsetDeg = -90f;
            KinConfig.Current.UpperArmMm = 300f;
            AxisConfig.Save(axes);
            // Spoiling the in-memory length after saving proves that the 300 read back later comes
            // from the file.
            KinConfig.Current.UpperArmMm = 10f;

            AxisConfig[] loaded = AxisConfig.Defaults();
            AxisConfig.Load(loaded);
            Assert.Equal(123.5f, loaded[1].PulsesPerUnit);
            Assert.True(loaded[5].IsServo);
            Assert.Equal(1450f, loaded[5].ServoZeroUs);
            Assert.Equal(-90f, loaded[0].HomeOffsetDeg);
            Assert.Equal(300f, KinConfig.Current.UpperArmMm);
            // The arm lengths are written to kin.txt in the same folder as the axis file.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(AxisConfig.FilePath()), "kin.txt")));

            // The lengths reach the kinematics: ERECT now stands 300 + 230 mm tall.
            ArmKinematics.Pose erect = new ArmKinematics.Pose();
            erect.J2Deg = 90f;
            Assert.Equal(530f, ArmKinematics.Forward(erect).Wrist.Z, 1);
            // Restores the constructor's 320 mm in memory and on disk so later tests see the same
            // arm.
            KinConfig.Current.UpperArmMm = 320f;
            KinConfig.Save();
        }

        [Fact]
        public void SettingsPageBuildsTheWholeBatch()
        {
            AxisConfig[] axes = AxisConfig.Defaults();
            axes[5].DriveMode = 1;
            axes[0].MaxPulsePerSec = 8000f;
            axes[0].PulsesPerUnit = 40f;
            using (SettingsPage page = new SettingsPage(axes))
            {
                string[] batch = page.BuildMcodes();
                Assert.Equal(new string[] { "M212", "M94", "M92", "M93", "M98", "M210", "M205", "M223", "M233", "M216", "M91", "M214", "M665", "M203", "M208" },
                    Array.ConvertAll(batch, delegate(string line) { return line.Split(' ')[0]; }));
                // C1 follows from axis 5 being switched to drive mode 1 above.
                Assert.Equal("M212 X0 Y0 Z0 A0 B0 C1", batch[0]);
                // X40 is the value set above, while the other axes keep their defaults.
                Assert.Equal("M92 X40 Y80 Z80 A80 B80 C10", batch[2]);
                Assert.StartsWith("M210 X200 ", batch[5]);
                Assert.StartsWith("M205 X100 ", batch[6]);
                Assert.Equal("M216 X-120 Y0 Z0 A0 B0 C1500", batch[9]);
                Assert.Equal("M665 Z190 A320 B230 C40 S780", batch[12]);
                // The servo map is the subset M212, M94, M92, M216 and M91, taken in batch order.
                Assert.Equal(new string[] { batch[0], batch[1], batch[2], batch[9], batch[10] }, page.ServoMapLines());
            }
        }
    }
}
