/*
 * Keeps window placement, splitter state, the last port and the play dwell as key=value lines in
 * settings.txt under the user's application-data folder. Load starts from the field defaults and
 * overlays each recognised key, skipping unknown or malformed lines. Save writes every key each
 * time and replaces the file. Numbers go through the invariant culture both ways, so a file
 * written under one locale loads under another.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RoboSharpControl
{
    /// Window bounds, splitters, last port and dwell, kept between runs.
    internal sealed class AppSettings
    {
        /// <summary>
        /// Stays int.MinValue when there is no file or no parsable windowX line; the other bounds
        /// stay 0.
        /// </summary>
        public int WindowX = int.MinValue;
        public int WindowY;
        public int WindowW;
        public int WindowH;
        public int WindowMaximized;
        public string LastPort = "";
        /// <summary>
        /// Kept as one raw string; nothing here splits or checks it.
        /// </summary>
        public string SplitDistances = "";
        public float PlayDwellSec = 1f;

        public static string FilePath()
        {
            // Creating the folder on every call lets Save write even on the first run.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RoboSharpControl");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.txt");
        }

        public static AppSettings Load()
        {
            AppSettings s = new AppSettings();
            string path = FilePath();
            if (!File.Exists(path))
                return s;
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                // Skips lines with no '=' and lines whose key is empty, such as "=5".
                if (eq <= 0)
                    continue;
                // The split is at the first '=', so a value may hold more of them: "splits=a=b"
                // yields "a=b". Keys are case-sensitive, and a repeated key overrides the earlier
                // one.
                string key = lines[i].Substring(0, eq).Trim();
                string val = lines[i].Substring(eq + 1).Trim();
                if (key == "windowX") s.WindowX = ParseI(val, s.WindowX);
                if (key == "windowY") s.WindowY = ParseI(val, s.WindowY);
                if (key == "windowW") s.WindowW = ParseI(val, s.WindowW);
                if (key == "windowH") s.WindowH = ParseI(val, s.WindowH);
                if (key == "windowMax") s.WindowMaximized = ParseI(val, s.WindowMaximized);
                if (key == "lastPort") s.LastPort = val;
                if (key == "splits") s.SplitDistances = val;
                if (key == "dwell")
                {
                    float v;
                    // Clamped to 0.2–30 s: "dwell=0.05" loads as 0.2 and "dwell=45" as 30. Text
                    // that does not parse keeps the 1 s default.
                    if (float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        s.PlayDwellSec = Math.Max(0.2f, Math.Min(30f, v));
                }
            }
            return s;
        }

        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("windowX="); sb.AppendLine(WindowX.ToString(CultureInfo.InvariantCulture));
            sb.Append("windowY="); sb.AppendLine(WindowY.ToString(CultureInfo.InvariantCulture));
            sb.Append("windowW="); sb.AppendLine(WindowW.ToString(CultureInfo.InvariantCulture));
            sb.Append("windowH="); sb.AppendLine(WindowH.ToString(CultureInfo.InvariantCulture));
            sb.Append("windowMax="); sb.AppendLine(WindowMaximized.ToString(CultureInfo.InvariantCulture));
            sb.Append("lastPort="); sb.AppendLine(LastPort ?? "");
            sb.Append("splits="); sb.AppendLine(SplitDistances ?? "");
            // "0.###" drops trailing zeros: 1 is written as "1", 0.25 as "0.25" and 1.23456 as
            // "1.235". Save itself does not clamp.
            sb.Append("dwell="); sb.AppendLine(PlayDwellSec.ToString("0.###", CultureInfo.InvariantCulture));
            File.WriteAllText(FilePath(), sb.ToString());
        }

        /// <summary>
        /// Returns fallback on unparsable input, so a bad value keeps the field's current value.
        /// </summary>
        private static int ParseI(string s, int fallback)
        {
            int v;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return fallback;
            return v;
        }
    }
}
