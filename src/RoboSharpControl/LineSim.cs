/*
 * Console self-test for straight-line wrist motion. It asks ArmKinematics for a wrist-line path
 * between two fixed poses that differ only in J2 and J3, then reports each waypoint's angles and
 * its forward-kinematics wrist Y and Z. The test passes only if the path starts and ends within
 * 0.05 degrees of the two poses in J2 and J3, and no step between neighbouring waypoints changes
 * J2 or J3 by more than 20 degrees. Every outcome, pass or fail, is written to a temp file and
 * echoed to the console; the return value is the pass flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace RoboSharpControl
{
    internal static class LineSim
    {
        public static bool Run()
        {
            ArmKinematics.Pose p1;
            p1.J1Deg = 0f;
            p1.J2Deg = 143.997f;
            p1.J3Deg = 87.000f;
            p1.J4Deg = 0f;
            p1.Grip = 0f;
            ArmKinematics.Pose p2;
            p2.J1Deg = 0f;
            p2.J2Deg = 131.997f;
            p2.J3Deg = 162.000f;
            p2.J4Deg = 0f;
            p2.Grip = 0f;

            List<ArmKinematics.Pose> path = new List<ArmKinematics.Pose>();
            string error;
            StringBuilder report = new StringBuilder();
            if (!ArmKinematics.TryBuildWristLine(p1, p2, 12f, 8, 24, path, out error))
            {
                report.AppendLine("FAIL " + error);
                WriteReport(report);
                return false;
            }

            ArmKinematics.StickFigure a = ArmKinematics.Forward(p1);
            ArmKinematics.StickFigure b = ArmKinematics.Forward(p2);
            float dx = b.Wrist.X - a.Wrist.X;
            float dy = b.Wrist.Y - a.Wrist.Y;
            float dz = b.Wrist.Z - a.Wrist.Z;
            // Straight-line distance between the two wrist positions, printed in the header in mm;
            // no check uses it.
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);

            report.AppendLine("waypoints " + path.Count.ToString(CultureInfo.InvariantCulture) + "  len " + length.ToString("0.00", CultureInfo.InvariantCulture) + " mm");
            for (int i = 0; i < path.Count; i++)
            {
                ArmKinematics.StickFigure s = ArmKinematics.Forward(path[i]);
                report.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0,2}  J2={1,7:0.00} J3={2,7:0.00}  Y={3,7:0.0} Z={4,6:0.0}",
                    i + 1, path[i].J2Deg, path[i].J3Deg, s.Wrist.Y, s.Wrist.Z));
            }

            // Largest change of J2 or J3 between consecutive waypoints, with index 0 skipped
            // because it has no predecessor. For example, J3 going from 87.00 to 99.50 gives
            // 12.50.
            float maxStep = 0f;
            for (int i = 0; i < path.Count; i++)
            {
                if (i == 0)
                {
                    continue;
                }
                float step = Math.Abs(path[i].J2Deg - path[i - 1].J2Deg);
                float step3 = Math.Abs(path[i].J3Deg - path[i - 1].J3Deg);
                if (step > maxStep)
                {
                    maxStep = step;
                }
                if (step3 > maxStep)
                {
                    maxStep = step3;
                }
            }

            if (Math.Abs(path[0].J2Deg - p1.J2Deg) > 0.05f || Math.Abs(path[0].J3Deg - p1.J3Deg) > 0.05f)
            {
                report.AppendLine("FAIL start is not P1");
                WriteReport(report);
                return false;
            }
            if (Math.Abs(path[path.Count - 1].J2Deg - p2.J2Deg) > 0.05f || Math.Abs(path[path.Count - 1].J3Deg - p2.J3Deg) > 0.05f)
            {
                report.AppendLine("FAIL end is not P2");
                WriteReport(report);
                return false;
            }
            if (maxStep > 20f)
            {
                report.AppendLine("FAIL joint step " + maxStep.ToString("0.00", CultureInfo.InvariantCulture));
                WriteReport(report);
                return false;
            }

            report.AppendLine("PASS max joint step " + maxStep.ToString("0.00", CultureInfo.InvariantCulture) + " deg");
            string reportPath = WriteReport(report);
            Console.WriteLine("wrote " + reportPath);
            return true;
        }

        /// <summary>
        /// Overwrites the report from any earlier run, prints it, and returns the file path; only
        /// the pass path prints that path.
        /// </summary>
        private static string WriteReport(StringBuilder report)
        {
            string path = Path.Combine(Path.GetTempPath(), "RoboSharpLineSim.txt");
            File.WriteAllText(path, report.ToString());
            Console.WriteLine(report.ToString());
            return path;
        }
    }
}
