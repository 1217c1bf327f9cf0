using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoboSharpControl.Tests
{
    /// Starts the stand-ins from stubs/ and pumps the Windows Forms queue while a test waits.
    internal sealed class StandIn : IDisposable
    {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The process id gives each test run its own folder.
        /// </summary>
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "RoboSharpTests-" + Process.GetCurrentProcess().Id);
        private readonly Process process;
        public readonly string FirstLine;

        private StandIn(string script, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + args);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            // Blocks until the script prints its first line, which Vision parses for the server
            // address.
            FirstLine = process.StandardOutput.ReadLine();
        }

        // The Robot743 board stand-in on a link in the test folder.
        public static StandIn Board(string link, string picture)
        {
            Isolate();
            // Isolate runs first so the temp folder exists, and the picture flag is left out when
            // picture is null.
            return new StandIn("robot743.py", "\"" + link + "\" --port407 \"\" --dfu-dir \"" + Path.Combine(Temp, "dfu") +
                "\"" + (picture == null ? "" : " --picture \"" + picture + "\""));
        }

        // The Grok vision stand-in; XAI_BASE_URL points at it.
        public static StandIn Vision()
        {
            StandIn vision = new StandIn("grok_vision.py", "0");
            // The base URL is everything in the first line from the first "http" onward.
            Environment.SetEnvironmentVariable("XAI_BASE_URL", vision.FirstLine.Substring(vision.FirstLine.IndexOf("http", StringComparison.Ordinal)));
            return vision;
        }

        // Settings files and the DFU folder go under a folder of this test run.
        public static void Isolate()
        {
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
            Environment.SetEnvironmentVariable("ROBO_DFU_DIR", Path.Combine(Temp, "dfu"));
        }

        /// <summary>
        /// Returns true once done() holds, or false after timeoutMs, handling pending messages
        /// every 10 ms so that UI callbacks can run on this thread.
        /// </summary>
        public static bool Pump(Func<bool> done, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static object Field(object owner, string name)
        {
            // The field is looked up as a non-public instance member of the object's runtime type.
            return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }

        public static object Call(object owner, string name, params object[] args)
        {
            return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited, so
                // Dispose still works after a stub has quit on its own.
                process.Kill();
                process.WaitForExit(2000);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }
    }
}
