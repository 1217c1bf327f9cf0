/*
 * Supplies the window caption from a title and revision that start at built-in defaults and can be
 * replaced by Load. Load looks for revisionHistory.h beside the executable, then three directories
 * up, and reads only the first file it finds. Each #define APP_TITLE or APP_REVISION line with a
 * quoted value overwrites the field, so the last match in the file wins.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RoboSharpControl
{
    internal static class RevisionInfo
    {
        public static string Title = "RoboSharpControl";
        public static string Revision = "V1.000";

        public static string Caption
        {
            get { return Title + " " + Revision; }
        }

        public static void Load()
        {
            string[] candidates = new string[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "revisionHistory.h"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "revisionHistory.h"),
            };
            foreach (string c in candidates)
            {
                string path = Path.GetFullPath(c);
                if (!File.Exists(path))
                    continue;
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    Match m = Regex.Match(lines[i], "#define\\s+APP_TITLE\\s+\"([^\"]+)\"");
                    if (m.Success)
                        Title = m.Groups[1].Value;
                    m = Regex.Match(lines[i], "#define\\s+APP_REVISION\\s+\"([^\"]+)\"");
                    if (m.Success)
                        Revision = m.Groups[1].Value;
                }
                // Stops after the first existing file even if it defines neither value, leaving
                // the defaults. With no file found, the defaults also stay.
                return;
            }
        }
    }
}
