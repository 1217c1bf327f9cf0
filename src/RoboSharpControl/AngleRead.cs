/*
 * Holds an angle reading's result: presence flag, degrees, error text.
 */
namespace RoboSharpControl
{
    internal struct AngleRead
    {
        public bool HasAngle;

        public double Degrees;

        public string Error;
    }
}
