/*
 * Mutable value type holding two doubles, set together by its constructor.
 */
namespace Talbetra.Flash.Driver.Arm;

public struct Point2D
{
    public double X;
    public double Y;

    public Point2D(double x, double y)
    {
        X = x;
        Y = y;
    }
}
