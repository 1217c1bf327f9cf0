/*
 * Draws the arm as a stick figure. Each paint runs ArmKinematics.Forward on the current Pose and
 * projects the joint points with a fixed azimuth of -35° and elevation of 20°, without
 * perspective. Setting Pose only stores it and requests a repaint. The scale fits ErectMm into 42%
 * of the smaller client side around the control's centre. A floor grid at base height, four bones
 * and two gripper fingers are then drawn in that order, each later stroke over the earlier ones.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RoboSharpControl
{
    /// The 3D arm view: base, upper arm, forearm, wrist and gripper in a fixed projection.
    internal sealed class ArmView3D : Control
    {
        private const double Azimuth = -35.0 * Math.PI / 180.0;
        private const double Elevation = 20.0 * Math.PI / 180.0;
        /// <summary>
        /// Stays the default struct, with all fields zero, until Pose is set.
        /// </summary>
        private ArmKinematics.Pose pose;

        public ArmView3D()
        {
            // Double-buffered painting avoids flicker on frequent repaints, and ResizeRedraw
            // repaints the whole control when its size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.FromArgb(24, 30, 38);
        }

        public ArmKinematics.Pose Pose
        {
            get { return pose; }
            set
            {
                pose = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            ArmKinematics.StickFigure fig = ArmKinematics.Forward(pose);
            // Math.Max keeps the divisor at least 1 mm. Example: a 400×300 control gives 300 ×
            // 0.42 = 126 px for the full ErectMm length.
            float scale = Math.Min(ClientSize.Width, ClientSize.Height) * 0.42f / Math.Max(ArmKinematics.ErectMm, 1f);
            PointF origin = new PointF(ClientSize.Width * 0.5f, ClientSize.Height * 0.5f);
            // Each grid cell is a quarter of ErectMm, with nine lines each way spanning ±ErectMm.
            // The grid is drawn at the base's Z so the arm stands on it.
            float step = ArmKinematics.ErectMm / 4f;
            using (Pen floor = new Pen(Color.FromArgb(60, 76, 92), 1f))
            {
                for (int i = -4; i <= 4; i++)
                {
                    g.DrawLine(floor, Project(i * step, -4 * step, fig.Base.Z, origin, scale), Project(i * step, 4 * step, fig.Base.Z, origin, scale));
                    g.DrawLine(floor, Project(-4 * step, i * step, fig.Base.Z, origin, scale), Project(4 * step, i * step, fig.Base.Z, origin, scale));
                }
            }
            DrawBone(g, fig.Base, fig.Shoulder, Color.FromArgb(150, 160, 170), 14f, origin, scale);
            DrawBone(g, fig.Shoulder, fig.Elbow, Color.FromArgb(80, 170, 255), 10f, origin, scale);
            DrawBone(g, fig.Elbow, fig.Wrist, Color.FromArgb(100, 220, 140), 8f, origin, scale);
            DrawBone(g, fig.Wrist, fig.Tool, Color.FromArgb(255, 200, 80), 6f, origin, scale);

            // The gripper: two fingers from the tool point, opened by Grip degrees.
            float dx = fig.Tool.X - fig.Wrist.X;
            float dy = fig.Tool.Y - fig.Wrist.Y;
            float dz = fig.Tool.Z - fig.Wrist.Z;
            // The fingers spread along the horizontal unit vector (cos J1, sin J1), and each
            // finger is as long as the wrist-to-tool bone.
            double turn = pose.J1Deg * Math.PI / 180.0;
            float sideX = (float)Math.Cos(turn);
            float sideY = (float)Math.Sin(turn);
            float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Half the grip angle goes to each side. Grip 0 puts both tips at tool + (tool −
            // wrist), one straight extension of the bone. Grip 60 gives cos 30° ≈ 0.87 of that
            // along the bone and ±0.5 of its length sideways.
            double half = pose.Grip * 0.5 * Math.PI / 180.0;
            for (int side = -1; side <= 1; side += 2)
            {
                ArmKinematics.Point3 tip;
                float across = (float)(side * Math.Sin(half)) * length;
                tip.X = fig.Tool.X + dx * (float)Math.Cos(half) + sideX * across;
                tip.Y = fig.Tool.Y + dy * (float)Math.Cos(half) + sideY * across;
                tip.Z = fig.Tool.Z + dz * (float)Math.Cos(half);
                DrawBone(g, fig.Tool, tip, Color.FromArgb(255, 120, 90), 4f, origin, scale);
            }
        }

        private static void DrawBone(Graphics g, ArmKinematics.Point3 a, ArmKinematics.Point3 b, Color color, float width, PointF origin, float scale)
        {
            using (Pen pen = new Pen(color, width))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawLine(pen, Project(a.X, a.Y, a.Z, origin, scale), Project(b.X, b.Y, b.Z, origin, scale));
            }
        }

        private static PointF Project(float x, float y, float z, PointF origin, float scale)
        {
            // Rotates x and y about the vertical axis; sx runs to the right on screen and depth
            // runs into it.
            double sx = x * Math.Cos(Azimuth) - y * Math.Sin(Azimuth);
            double depth = x * Math.Sin(Azimuth) + y * Math.Cos(Azimuth);
            // Tilts by the elevation, after which depth is dropped. A point (0, 0, z) lands at sy
            // = z · cos 20° ≈ 0.94 z.
            double sy = z * Math.Cos(Elevation) - depth * Math.Sin(Elevation);
            // Screen y grows downward, so sy is subtracted.
            return new PointF(origin.X + (float)sx * scale, origin.Y - (float)sy * scale);
        }
    }
}
