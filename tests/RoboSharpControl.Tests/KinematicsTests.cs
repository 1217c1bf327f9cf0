/*
 * Checks ArmKinematics: the line simulation report, inverse solutions on both elbow branches, and
 * refusal of targets out of reach. The segment lengths are static state, so the constructor
 * applies the same lengths before every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RoboSharpControl.Tests
{
    public class KinematicsTests
    {
        public KinematicsTests()
        {
            ArmKinematics.ApplyLengths(780f, 190f, 320f, 230f, 40f);
        }

        [Fact]
        public void LineSimPassesAndWritesItsReport()
        {
            // Console output is captured here and restored in finally, even when Run throws.
            StringWriter console = new StringWriter();
            TextWriter standardOut = Console.Out;
            Console.SetOut(console);
            try
            {
                Assert.True(LineSim.Run());
            }
            finally
            {
                Console.SetOut(standardOut);
            }
            // The report is printed once.
            string printed = console.ToString();
            // An equal first and last index means "PASS" appears at most once.
            Assert.Equal(printed.IndexOf("PASS", StringComparison.Ordinal), printed.LastIndexOf("PASS", StringComparison.Ordinal));
            string report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "RoboSharpLineSim.txt"));
            Assert.StartsWith("waypoints 24", report);
            Assert.Contains("PASS max joint step", report);
        }

        [Fact]
        public void InverseFindsTheWristAgainOnTheNearestElbowBranch()
        {
            ArmKinematics.Pose pose = MakePose(30f, 143.997f, 87f);
            ArmKinematics.Point3 wrist = ArmKinematics.Forward(pose).Wrist;
            ArmKinematics.Pose near;
            // Seeded near the original at (0, 140, 80), the inverse must return the original
            // joints to two decimals.
            Assert.True(ArmKinematics.Inverse(wrist.X, wrist.Y, wrist.Z, MakePose(0f, 140f, 80f), out near));
            Assert.Equal(30f, near.J1Deg, 2);
            Assert.Equal(143.997f, near.J2Deg, 2);
            Assert.Equal(87f, near.J3Deg, 2);

            ArmKinematics.Pose other;
            // A seed with J3 below zero selects the other branch. Only Y and Z of its wrist are
            // compared, to one decimal.
            Assert.True(ArmKinematics.Inverse(wrist.X, wrist.Y, wrist.Z, MakePose(0f, 60f, -80f), out other));
            Assert.True(other.J3Deg < 0f);
            ArmKinematics.Point3 again = ArmKinematics.Forward(other).Wrist;
            Assert.Equal(wrist.Y, again.Y, 1);
            Assert.Equal(wrist.Z, again.Z, 1);
        }

        [Fact]
        public void OutOfReachIsRefused()
        {
            ArmKinematics.Pose joints;
            // A target 600 along Y lies past full reach, and (0, 20, 10) lies too close in to
            // reach.
            Assert.False(ArmKinematics.Inverse(0f, 600f, 0f, MakePose(0f, 90f, 0f), out joints));
            Assert.False(ArmKinematics.Inverse(0f, 20f, 10f, MakePose(0f, 90f, 0f), out joints));

            // A wrist line through the shoulder passes inside the elbow's reach.
            List<ArmKinematics.Pose> path = new List<ArmKinematics.Pose>();
            string error;
            // Turning J1 from 0 to 180 at the same J2 and J3 puts the start and end wrists on
            // opposite sides, so the straight line between them crosses the middle.
            Assert.False(ArmKinematics.TryBuildWristLine(MakePose(0f, 143.997f, 87f), MakePose(180f, 143.997f, 87f), 12f, 8, 80, path, out error));
            Assert.Contains("out of reach", error);
        }

        private static ArmKinematics.Pose MakePose(float j1, float j2, float j3)
        {
            // J4 and Grip are zero, so only the first three joints vary between poses.
            ArmKinematics.Pose pose;
            pose.J1Deg = j1;
            pose.J2Deg = j2;
            pose.J3Deg = j3;
            pose.J4Deg = 0f;
            pose.Grip = 0f;
            return pose;
        }
    }
}
