/*
 * Appends timestamped entries to a fixed file in the temp folder. Each entry holds the process id
 * and, if an exception is given, its type, message and stack trace plus those of one inner
 * exception. WriteClosing records the reason for a form closing, together with the current call
 * stack.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RoboSharpControl
{
    /// Appends closing and error notes to a log file in the temp folder.
    internal static class CloseLog
    {
        public static readonly string PathName =
            Path.Combine(Path.GetTempPath(), "RoboSharpControl.close.log");

        public static void Write(string title, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // "o" writes the local time in round-trip ISO 8601 form.
            sb.Append(DateTime.Now.ToString("o"));
            sb.Append(" "); sb.Append(title);
            sb.Append(" pid="); sb.Append(Process.GetCurrentProcess().Id);
            if (ex != null)
            {
                sb.AppendLine();
                sb.Append(ex.GetType().FullName); sb.Append(": "); sb.AppendLine(ex.Message);
                sb.AppendLine(ex.StackTrace);
                if (ex.InnerException != null)
                {
                    sb.Append("inner "); sb.Append(ex.InnerException.GetType().FullName);
                    sb.Append(": "); sb.AppendLine(ex.InnerException.Message);
                    sb.AppendLine(ex.InnerException.StackTrace);
                }
            }
            else sb.AppendLine();
            // Write errors are swallowed, so logging never throws to the caller.
            try { File.AppendAllText(PathName, sb.ToString()); } catch { }
        }

        public static void WriteClosing(CloseReason reason, bool userClickedX, bool cancel)
        {
            // Environment.StackTrace records the call path that led to the close.
            string line = "FormClosing reason=" + reason.ToString()
                + " userX=" + userClickedX.ToString()
                + " cancel=" + cancel.ToString()
                + Environment.NewLine + Environment.StackTrace;
            Write(line, null);
        }
    }
}
