/*
 * Entry point. With --line-sim as the first argument, it runs LineSim and returns exit code 0 on
 * success or 1 on failure, without creating a form. Otherwise it hooks the exception and exit
 * events so UI-thread exceptions are logged while the app keeps running, then runs MainForm with
 * the arguments. Each stage writes to CloseLog, so the log shows how the process ended.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RoboSharpControl
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            if (args != null && args.Length > 0 &&
                String.Compare(args[0], "--line-sim", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Environment.ExitCode = LineSim.Run() ? 0 : 1;
                return;
            }

            // This must run before any form is created so that UI-thread exceptions reach
            // ThreadException instead of ending the program.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnUiException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainException;
            Application.ApplicationExit += OnAppExit;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CloseLog.Write("Main start", null);
            try
            {
                Application.Run(new MainForm(args));
                CloseLog.Write("Application.Run returned", null);
            }
            catch (Exception ex)
            {
                CloseLog.Write("Main catch", ex);
            }
        }

        private static void OnUiException(object sender, ThreadExceptionEventArgs e)
        {
            CloseLog.Write("UI ThreadException (kept alive)", e.Exception);
        }

        /// <summary>
        /// Only logs. For exceptions on non-UI threads the runtime may still terminate the process,
        /// which IsTerminating records.
        /// </summary>
        private static void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            CloseLog.Write("Domain UnhandledException isTerminating=" + e.IsTerminating, e.ExceptionObject as Exception);
        }

        private static void OnAppExit(object sender, EventArgs e)
        {
            CloseLog.Write("ApplicationExit", null);
        }
    }
}
