using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RoboSharpControl
{
    /// A numeric up down whose number really uses the big face.
    /// The inner edit box gets the face again every time the layout runs, the parent changes,
    /// the handle appears or the font changes.
    internal sealed class BigNumericUpDown : NumericUpDown
    {
        /// <summary>
        /// WM_SETFONT
        /// </summary>
        const int WmSetFont = 0x30;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        // Font.ToHfont creates a new GDI object every call, so cache the handle.
        static IntPtr cachedFontHandle = IntPtr.Zero;

        public BigNumericUpDown()
        {
            Font = UiStyle.Face;
            AutoSize = false;
            // AutoSize is off, so this fixed height is the one kept.
            MinimumSize = new Size(80, 48);
            Height = 48;
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ForceInnerFont(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); ForceInnerFont(); }
        protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); ForceInnerFont(); }
        protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); ForceInnerFont(); }

        void ForceInnerFont()
        {
            Font = UiStyle.Face;
            for (int i = 0; i < Controls.Count; i++)
            {
                Control c = Controls[i];
                c.Font = UiStyle.Face;
                // lParam 1 makes the edit redraw with the new font right away.
                if (c.IsHandleCreated) { SendMessage(c.Handle, WmSetFont, FontHandle(), (IntPtr)1); }
            }
        }
        static IntPtr FontHandle()
        {
            // Shared by every instance and made once from the first face. A later change of
            // UiStyle.Face does not reach this handle.
            if (cachedFontHandle == IntPtr.Zero) { cachedFontHandle = UiStyle.Face.ToHfont(); }
            return cachedFontHandle;
        }
    }
}
