/*
 * Keeps the five arm lengths in millimetres in one shared instance, Current. They are read from
 * kin.txt, or from the lines of axis.txt, and saved to kin.txt. Every load that has data ends by
 * passing all five values to ArmKinematics.ApplyLengths, so the kinematics always receives the
 * full set, whether or not any key matched. A null line array applies nothing.
 */
using System;
using System.Globalization;
using System.IO;

namespace RoboSharpControl
{
    /// The five lengths of the arm.
    internal sealed class KinConfig
    {
        public float ErectLengthMm = 780f;
        public float ShoulderZMm = 190f;
        public float UpperArmMm = 320f;
        public float ForearmMm = 230f;
        public float WristMm = 40f;
        /// <summary>
        /// The single shared instance. AxisConfig.Save also reads it.
        /// </summary>
        public static readonly KinConfig Current = new KinConfig();

        public static string FilePath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoboSharpControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "kin.txt");
        }
        public static void Load()
        {
            string path = FilePath();
            // Even without a file, the current values are pushed to ArmKinematics, so it gets the
            // defaults or whatever axis.txt set.
            if (!File.Exists(path)) { ArmKinematics.ApplyLengths(Current.ErectLengthMm, Current.ShoulderZMm, Current.UpperArmMm, Current.ForearmMm, Current.WristMm); return; }
            LoadFromLines(File.ReadAllLines(path));
        }
        public static void LoadFromLines(string[] lines)
        {
            KinConfig k = Current;
            // Returns before ApplyLengths, leaving the kinematics unchanged.
            if (lines == null) { return; }
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i]; int eq = ln.IndexOf('=');
                if (eq <= 0) { continue; }
                // Key and value are trimmed. Axis lines such as "X.ppu=80" give key "X.ppu", which
                // matches nothing.
                string key = ln.Substring(0, eq).Trim(); string val = ln.Substring(eq + 1).Trim();
                if (key == "erect") { k.ErectLengthMm = ParseMm(val, k.ErectLengthMm); }
                if (key == "shoulderZ") { k.ShoulderZMm = ParseMm(val, k.ShoulderZMm); }
                if (key == "upperArm") { k.UpperArmMm = ParseMm(val, k.UpperArmMm); }
                if (key == "forearm") { k.ForearmMm = ParseMm(val, k.ForearmMm); }
                if (key == "wrist") { k.WristMm = ParseMm(val, k.WristMm); }
            }
            ArmKinematics.ApplyLengths(k.ErectLengthMm, k.ShoulderZMm, k.UpperArmMm, k.ForearmMm, k.WristMm);
        }
        public static void Save()
        {
            KinConfig k = Current;
            // Writes explicit CRLF line ends, in the same "name=value" form as the arm lengths in
            // axis.txt.
            string s = "erect=" + k.ErectLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "\r\n"
                     + "shoulderZ=" + k.ShoulderZMm.ToString("0.###", CultureInfo.InvariantCulture) + "\r\n"
                     + "upperArm=" + k.UpperArmMm.ToString("0.###", CultureInfo.InvariantCulture) + "\r\n"
                     + "forearm=" + k.ForearmMm.ToString("0.###", CultureInfo.InvariantCulture) + "\r\n"
                     + "wrist=" + k.WristMm.ToString("0.###", CultureInfo.InvariantCulture) + "\r\n";
            File.WriteAllText(FilePath(), s);
        }
        /// <summary>
        /// Lengths under 1 mm, or text that does not parse, keep the current value, so "0.5"
        /// changes nothing.
        /// </summary>
        static float ParseMm(string s, float fallback) { float v; if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { return fallback; } if (v < 1f) { return fallback; } return v; }
    }
}
