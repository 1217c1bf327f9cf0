/*
 * Names two board kinds, H743 and F407, as enum values.
 */
namespace RoboSharpControl
{
    internal enum DfuBoard
    {
        H743,
        F407
    }
}
