/*
 * Holds the drive settings of the arm's six axes and keeps them in a text file of
 * "letter.key=value" lines under the user's application data folder. The same file also carries
 * the five arm lengths of KinConfig.Current, written as plain "name=value" lines. Load matches
 * each line to an axis by its first character, parses the known keys with fallbacks, then passes
 * every line to KinConfig.LoadFromLines. The overloads without a path also load or save kin.txt
 * through KinConfig, and they do so after axis.txt.
 */
using System;
using System.Globalization;
using System.Text;

namespace RoboSharpControl
{
    /// Settings of one axis, saved together with the arm lengths.
    internal sealed class AxisConfig
    {
        public char Letter;
        public string Title;
        public float PulsesPerUnit = 80f;
        /// <summary>
        /// Only 0 or 1 survive loading, because Load clamps "dir" to that range.
        /// </summary>
        public int DirInvert = 0;
        /// <summary>
        /// Load clamps both homing modes to 0..2.
        /// </summary>
        public int Home1Mode = 2;
        public int Home2Mode = 2;
        public float VelocityDegPerSec = 100.0f;
        public float AccelDegPerSec2 = 500.0f;
        public float MaxPulsePerSec = 8000f;
        public float HomeOffsetDeg = 0f;
        public int DriveMode = 0;  // 0 stepper, 1 servo
        public float TravelDeg = 300f;
        public float ServoUsPerDeg = 10f;      // Wie viele us je Grad, meist 10
        public float ServoZeroUs = 1500f;      // Mittelstellung Grad 0, feinjustierbar
        public float ServoTravelDeg = 191f;

        public bool IsServo { get { return DriveMode != 0; } }
        /// <summary>
        /// Steppers get a fixed ±180 range. Servos get half of ServoTravelDeg, and never less than
        /// 0.5, so the default 191 gives -95.5..95.5.
        /// </summary>
        public float SliderMinDeg { get { if (!IsServo) return -180f; float h = ServoTravelDeg * 0.5f; if (h < 0.5f) h = 0.5f; return -h; } }
        public float SliderMaxDeg { get { if (!IsServo) return 180f; return -SliderMinDeg; } }
        /// <summary>
        /// Gives the degree at which the servo pulse reaches 500 us, or 2500 us when inverted,
        /// measured from ServoZeroUs. With the defaults this is (500-1500)/10 = -100, and inverted
        /// it is (2500-1500)/(-10) = -100. A ServoUsPerDeg below 0.01 counts as 10, which avoids a
        /// near-zero divisor.
        /// </summary>
        public float NegativeLimitDeg() { float us = ServoUsPerDeg; if (us < 0.01f) us = 10f; float signSense = (DirInvert == 0) ? 1f : -1f; float denom = signSense * us; return (((DirInvert == 0) ? 500f : 2500f) - ServoZeroUs) / denom; }

        public static AxisConfig[] Defaults()
        {
            return new[] {
                Make('X', "X  Base"), Make('Y', "Y  Shoulder"), Make('Z', "Z  Elbow"),
                Make('A', "A  Wrist"), Make('B', "B  J5"), Make('C', "C  J6")
            };
        }
        /// <summary>
        /// Only X gets a home offset, of -120 degrees. Every other axis starts at 0.
        /// </summary>
        static AxisConfig Make(char letter, string title) { return new AxisConfig { Letter = letter, Title = title, HomeOffsetDeg = (letter == 'X') ? -120f : 0f }; }

        // Persistenz

        public static string FilePath()
        {
            // The folder is created on each call, so callers can write to the returned path right
            // away.
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoboSharpControl");
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "axis.txt");
        }
        /// <summary>
        /// KinConfig.Load runs after axis.txt has been read, so an existing kin.txt overrides the
        /// lengths found in axis.txt.
        /// </summary>
        public static void Load(AxisConfig[] axes) { Load(axes, FilePath()); KinConfig.Load(); }
        public static void Load(AxisConfig[] axes, string path)
        {
            // A missing file leaves every axis unchanged and skips KinConfig.LoadFromLines too.
            if (!System.IO.File.Exists(path)) { return; }
            string[] lines = System.IO.File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i].Trim();
                // "X.ppu=80" gives dot 1 and eq 5, so key "ppu" and value "80". Arm length lines
                // such as "erect=780" have no dot before the '=', so they fail this test and are
                // skipped.
                int dot = ln.IndexOf('.'); int eq = ln.IndexOf('=');
                if (dot <= 0 || eq <= dot) { continue; }
                // Only the first character picks the axis. The key is not trimmed, so "X. ppu=80"
                // matches no key.
                char letter = ln[0]; string key = ln.Substring(dot + 1, eq - dot - 1); string val = ln.Substring(eq + 1);
                // Lines for letters not in the array are ignored.
                AxisConfig a = Find(axes, letter); if (a == null) { continue; }
                // Keys marked positive-only keep their current value when the text is zero,
                // negative or unparsable.
                if (key == "ppu") { a.PulsesPerUnit = ParseF(val, a.PulsesPerUnit, true); }
                // Integer keys fall back to the lower bound (0), not the current value, and
                // out-of-range numbers are clamped, so "dir=5" gives 1.
                if (key == "dir") { a.DirInvert = ParseI(val, 0, 1); }
                if (key == "h1") { a.Home1Mode = ParseI(val, 0, 2); }
                if (key == "h2") { a.Home2Mode = ParseI(val, 0, 2); }
                if (key == "drv") { a.DriveMode = ParseI(val, 0, 1); }
                if (key == "vel") { a.VelocityDegPerSec = ParseF(val, a.VelocityDegPerSec, true); }
                if (key == "acc") { a.AccelDegPerSec2 = ParseF(val, a.AccelDegPerSec2, true); }
                if (key == "pps") { a.MaxPulsePerSec = ParseF(val, a.MaxPulsePerSec, true); }
                // The home offset is the only float here that may be zero or negative.
                if (key == "hoff") { a.HomeOffsetDeg = ParseF(val, a.HomeOffsetDeg, false); }
                if (key == "trav") { a.TravelDeg = ParseF(val, a.TravelDeg, true); }
                if (key == "sus") { a.ServoUsPerDeg = ParseF(val, a.ServoUsPerDeg, true); }
                if (key == "szero") { a.ServoZeroUs = ParseF(val, a.ServoZeroUs, true); }
                if (key == "strav") { a.ServoTravelDeg = ParseF(val, a.ServoTravelDeg, true); }
            }
            KinConfig.LoadFromLines(lines);
        }
        public static void Save(AxisConfig[] axes) { Save(axes, FilePath()); KinConfig.Save(); }
        public static void Save(AxisConfig[] axes, string path)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < axes.Length; i++)
            {
                AxisConfig a = axes[i];
                // Invariant culture keeps '.' as the decimal separator to match ParseF, and
                // "0.###" rounds to three decimals.
                sb.Append(a.Letter); sb.Append(".ppu="); sb.AppendLine(a.PulsesPerUnit.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".dir="); sb.AppendLine(a.DirInvert.ToString(CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".h1="); sb.AppendLine(a.Home1Mode.ToString(CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".h2="); sb.AppendLine(a.Home2Mode.ToString(CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".drv="); sb.AppendLine(a.DriveMode.ToString(CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".vel="); sb.AppendLine(a.VelocityDegPerSec.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".acc="); sb.AppendLine(a.AccelDegPerSec2.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".pps="); sb.AppendLine(a.MaxPulsePerSec.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".hoff="); sb.AppendLine(a.HomeOffsetDeg.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".trav="); sb.AppendLine(a.TravelDeg.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".sus="); sb.AppendLine(a.ServoUsPerDeg.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".szero="); sb.AppendLine(a.ServoZeroUs.ToString("0.###", CultureInfo.InvariantCulture));
                sb.Append(a.Letter); sb.Append(".strav="); sb.AppendLine(a.ServoTravelDeg.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // These lines carry no axis letter. The axis parser skips them and
            // KinConfig.LoadFromLines reads them.
            KinConfig k = KinConfig.Current;
            sb.Append("erect="); sb.AppendLine(k.ErectLengthMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append("shoulderZ="); sb.AppendLine(k.ShoulderZMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append("upperArm="); sb.AppendLine(k.UpperArmMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append("forearm="); sb.AppendLine(k.ForearmMm.ToString("0.###", CultureInfo.InvariantCulture));
            sb.Append("wrist="); sb.AppendLine(k.WristMm.ToString("0.###", CultureInfo.InvariantCulture));
            // Replaces the whole file each time.
            System.IO.File.WriteAllText(path, sb.ToString());
        }

        static AxisConfig Find(AxisConfig[] axes, char letter)
        {
            // Returns the first axis with that letter, or null.
            for (int i = 0; i < axes.Length; i++) { if (axes[i].Letter == letter) { return axes[i]; } }
            return null;
        }
        static float ParseF(string s, float fallback, bool positiveOnly)
        {
            float v; if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { return fallback; }
            if (positiveOnly && v <= 0f) { return fallback; } return v;
        }
        static int ParseI(string s, int lo, int hi)
        {
            int v; if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) { return lo; }
            // Example: with range 0..2, "-3" gives 0 and "7" gives 2.
            if (v < lo) { return lo; } if (v > hi) { return hi; } return v;
        }
    }
}
