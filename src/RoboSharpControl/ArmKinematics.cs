/*
 * Models the arm as a base turn J1 plus a planar chain of upper arm, forearm and wrist links, and
 * converts joint poses to world points and back. Forward computes each joint's reach and height in
 * the arm plane, then At rotates them about Z by J1. Inverse solves J1-J3 for a wrist point using
 * the law of cosines. TryBuildWristLine samples a straight wrist segment and solves each sample
 * seeded by the previous one. The link lengths are shared static state that ApplyLengths replaces
 * for every later call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;

namespace RoboSharpControl {
    internal struct ArmPoint
    {
        public double X;
        public double Y;
        public double Z;

        public ArmPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// Forward and inverse kinematics of the arm. World Z is 0 at the shoulder pivot,
    /// J1 = 0 reaches along +Y, ERECT (J2 90, J3 0) stands straight up.
    internal static class ArmKinematics
    {
        /// <summary>
        /// These are defaults in millimetres until ApplyLengths replaces them. In the maths here,
        /// shoulderZMm only places the drawn base below the shoulder pivot.
        /// </summary>
        private static float erectMm = 780f;
        private static float shoulderZMm = 190f;
        private static float upperArmMm = 320f;
        private static float forearmMm = 230f;
        private static float wristMm = 40f;

        /// <summary>
        /// Joint angles are in degrees. Grip is carried along but is not read by Forward or
        /// Inverse.
        /// </summary>
        public struct Pose
        {
            public float J1Deg;
            public float J2Deg;
            public float J3Deg;
            public float J4Deg;
            public float Grip;
        }

        public struct Point3
        {
            public float X;
            public float Y;
            public float Z;
        }

        /// <summary>
        /// Holds the world position of each joint, from the base to the tool tip.
        /// </summary>
        public struct StickFigure
        {
            public Point3 Base;
            public Point3 Shoulder;
            public Point3 Elbow;
            public Point3 Wrist;
            public Point3 Tool;
        }

        public static float ErectMm
        {
            get { return erectMm; }
        }

        /// <summary>
        /// The new lengths take effect on the next Forward or Inverse call; results computed
        /// earlier are not updated.
        /// </summary>
        public static void ApplyLengths(float erect, float shoulderZ, float upperArm, float forearm, float wrist)
        {
            erectMm = erect;
            shoulderZMm = shoulderZ;
            upperArmMm = upperArm;
            forearmMm = forearm;
            wristMm = wrist;
        }

        public static StickFigure Forward(Pose pose)
        {
            // Angles in the arm plane, from the horizontal reach direction.
            double up = Rad(180.0 - pose.J2Deg);
            // Each joint angle is relative to the previous link, so the absolute link angles
            // accumulate. For example, J2 90 gives up = 90 degrees, and J3 0 then keeps the
            // forearm at 90 degrees too.
            double fore = up - Rad(pose.J3Deg);
            double tool = fore - Rad(pose.J4Deg);
            // R is the horizontal distance from the shoulder axis. With default lengths and J2 90,
            // J3 0, this gives elbowR 0, elbowZ 320 and wristZ 320 + 230 = 550.
            double elbowR = upperArmMm * Math.Cos(up);
            double elbowZ = upperArmMm * Math.Sin(up);
            double wristR = elbowR + forearmMm * Math.Cos(fore);
            double wristZ = elbowZ + forearmMm * Math.Sin(fore);
            double toolR = wristR + wristMm * Math.Cos(tool);
            double toolZ = wristZ + wristMm * Math.Sin(tool);
            double turn = Rad(pose.J1Deg);
            StickFigure fig = new StickFigure();
            // The base sits shoulderZMm below the shoulder because world Z is zero at the pivot.
            fig.Base = At(0.0, -shoulderZMm, turn);
            fig.Shoulder = At(0.0, 0.0, turn);
            fig.Elbow = At(elbowR, elbowZ, turn);
            fig.Wrist = At(wristR, wristZ, turn);
            fig.Tool = At(toolR, toolZ, turn);
            return fig;
        }

        // J1-J3 that put the wrist at x, y, z; the elbow branch nearest the guess.
        public static bool Inverse(float x, float y, float z, Pose guess, out Pose joints)
        {
            // J4 and Grip are copied from the guess and left unchanged, and only J1-J3 are
            // overwritten on success. On failure, joints still holds the guess.
            joints = guess;
            double reach = Math.Sqrt((double)x * x + (double)y * y);
            // Directly above or below the shoulder the turn is undefined, so the guess's J1 is
            // kept. Otherwise Atan2(-x, y) inverts At, under which J1 0 reaches along +Y and a
            // positive J1 swings toward -X.
            double j1 = reach < 0.001 ? guess.J1Deg : Deg(Math.Atan2(-x, y));
            double span = reach * reach + (double)z * z;
            // Law of cosines for the elbow, where span is the squared shoulder-to-wrist distance.
            // With default lengths, a wrist 550 mm away gives cos3 1 (a straight arm), and any
            // point beyond 550 mm or closer than 90 mm is out of reach.
            double cos3 = (span - upperArmMm * upperArmMm - forearmMm * forearmMm) / (2.0 * upperArmMm * forearmMm);
            // A small tolerance accepts points just outside the range because of rounding; the
            // clamp below then keeps Acos valid.
            if (cos3 > 1.0 + 1e-6 || cos3 < -1.0 - 1e-6)
                return false;
            cos3 = Math.Max(-1.0, Math.Min(1.0, cos3));
            double best = double.MaxValue;
            // Both signs of J3 are tried, and the one whose J2 and J3 change least from the guess,
            // summed in degrees, is kept. On a tie the first one tried, the negative branch,
            // stays.
            for (int branch = -1; branch <= 1; branch += 2)
            {
                double j3 = branch * Math.Acos(cos3);
                double up = Math.Atan2(z, reach) + Math.Atan2(forearmMm * Math.Sin(j3), upperArmMm + forearmMm * Math.Cos(j3));
                // Converts back to Forward's convention, where J2 = 180 - up, and wraps the result
                // into (-180, 180].
                float j2Deg = Wrap(180.0 - Deg(up));
                float j3Deg = Wrap(Deg(j3));
                double distance = Math.Abs(j2Deg - guess.J2Deg) + Math.Abs(j3Deg - guess.J3Deg);
                if (distance < best)
                {
                    best = distance;
                    joints.J2Deg = j2Deg;
                    joints.J3Deg = j3Deg;
                }
            }
            joints.J1Deg = Wrap(j1);
            return true;
        }

        // A straight wrist line from one pose to another, both ends included.
        public static bool TryBuildWristLine(Pose from, Pose to, float stepMm, int minPoints, int maxPoints, List<Pose> path, out string error)
        {
            error = null;
            // The caller's list is cleared first. On failure it keeps only the poses solved before
            // the unreachable point.
            path.Clear();
            // Endpoints come from Forward on the given poses. Because every solve is seeded from
            // the from pose onward, every point carries the from pose's J4 and Grip.
            Point3 a = Forward(from).Wrist;
            Point3 b = Forward(to).Wrist;
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float dz = b.Z - a.Z;
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Point count is the length divided by the step, rounded up, plus one, then clamped to
            // minPoints..maxPoints and to at least 2. For example, a 95 mm line with stepMm 10
            // gives 10 + 1 = 11 points.
            int count = (int)Math.Ceiling(length / Math.Max(stepMm, 0.001f)) + 1;
            count = Math.Max(minPoints, Math.Min(maxPoints, count));
            if (count < 2)
                count = 2;
            Pose guess = from;
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                Pose next;
                // Seeding each solve with the previous pose keeps consecutive points on the same
                // elbow branch.
                if (!Inverse(a.X + dx * t, a.Y + dy * t, a.Z + dz * t, guess, out next))
                {
                    error = "point " + (i + 1).ToString(CultureInfo.InvariantCulture) + " out of reach";
                    return false;
                }
                path.Add(next);
                guess = next;
            }
            return true;
        }

        /// <summary>
        /// Rotates a point in the arm plane about world Z by the J1 turn.
        /// </summary>
        private static Point3 At(double reach, double z, double turn)
        {
            Point3 p = new Point3();
            p.X = (float)(-reach * Math.Sin(turn));
            p.Y = (float)(reach * Math.Cos(turn));
            p.Z = (float)z;
            return p;
        }

        private static double Rad(double deg)
        {
            return deg * Math.PI / 180.0;
        }

        private static double Deg(double rad)
        {
            return rad * 180.0 / Math.PI;
        }

        /// <summary>
        /// Folds an angle into (-180, 180]. For example, 190 becomes -170 and -180 becomes 180.
        /// </summary>
        private static float Wrap(double deg)
        {
            while (deg > 180.0)
                deg -= 360.0;
            while (deg <= -180.0)
                deg += 360.0;
            return (float)deg;
        }
    }
}
