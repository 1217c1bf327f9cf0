/*
 * Appends a timestamped line to robosharp-close.log, followed by the exception text when one is
 * given. The file sits in an ArmControlCs folder under APPDATA, or under the program's base
 * directory when APPDATA is unset or empty. Any failure while logging is swallowed, so exception
 * handlers can call this without guarding it.
 */
using System;
using System.IO;

namespace RoboSharpControl
{
    internal static class CloseLog
    {
        public static void Write(string reason, Exception ex)
        {
            try
            {
                string dir = Environment.GetEnvironmentVariable("APPDATA");
                if (String.IsNullOrEmpty(dir))
                    dir = AppDomain.CurrentDomain.BaseDirectory;
                dir = Path.Combine(dir, "ArmControlCs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "robosharp-close.log");
                // The file opens in append mode, so each call adds lines to the existing log.
                using (StreamWriter sw = new StreamWriter(path, true))
                {
                    sw.WriteLine(DateTime.Now.ToString("o") + " " + reason);
                    if (ex != null)
                        sw.WriteLine(ex.ToString());
                }
            }
            catch
            {
            }
        }
    }
}
