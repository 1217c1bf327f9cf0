/*
 * Shares one set of fonts across the UI and restyles NumericUpDown boxes with them. ApplyNudsIn
 * walks a control tree recursively and hands each NumericUpDown to ApplyToNud. ApplyToNud styles
 * the box at once and again on every later handle creation, so a recreated handle gets the font
 * and minimum height back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RoboSharpControl
{
    internal static class UiStyle
    {
        public const float PointSize = 18f;

        public static readonly Font Face = new Font("Segoe UI", UiStyle.PointSize);

        public static readonly Font FaceBold = new Font("Segoe UI", UiStyle.PointSize, FontStyle.Bold);

        public static readonly Font Mono = new Font("Consolas", UiStyle.PointSize);

        public static void ApplyToNud(NumericUpDown box)
        {
            if (box != null)
            {
                UiStyle.ApplyToNudNow(box);
                // Removing before adding keeps repeated calls from attaching the handler twice.
                box.HandleCreated -= UiStyle.OnNudHandleCreated;
                box.HandleCreated += UiStyle.OnNudHandleCreated;
            }
        }

        public static void ApplyNudsIn(Control root)
        {
            if (root is NumericUpDown box)
            {
                UiStyle.ApplyToNud(box);
            }
            for (int i = 0; i < root.Controls.Count; i++)
            {
                UiStyle.ApplyNudsIn(root.Controls[i]);
            }
        }

        private static void OnNudHandleCreated(object sender, EventArgs e)
        {
            UiStyle.ApplyToNudNow(sender as NumericUpDown);
        }

        private static void ApplyToNudNow(NumericUpDown box)
        {
            if (box != null)
            {
                box.Font = UiStyle.Face;
                box.AutoSize = false;
                // Height only grows to at least 40; a taller box keeps its height.
                if (box.Height < 40)
                {
                    box.Height = 40;
                }
                // The box's child controls get the same font as the box.
                for (int i = 0; i < box.Controls.Count; i++)
                {
                    box.Controls[i].Font = UiStyle.Face;
                }
            }
        }
    }
}
