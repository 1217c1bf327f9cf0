/*
 * Sequential-layout Win32 SIZE and RECT structs for interop. RECT turns its edge coordinates into
 * a System.Drawing rectangle with width Right - Left and height Bottom - Top.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace RoboSharpControl
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SIZE
    {
        public int Width;
        public int Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rectangle Bounds
        {
            get { return new Rectangle(Left, Top, Right - Left, Bottom - Top); }
        }
    }
}
