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
}
