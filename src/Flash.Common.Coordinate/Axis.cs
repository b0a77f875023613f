namespace Flash.Common.Coordinate
{
    /// <summary>
    /// Axes of the hand. Values equal ArmAxes (callers cast one to the other); the Move* names say the
    /// direction each axis moves the hand.
    /// </summary>
    public enum Axis
    {
        X,
        Y,
        Z,
        MoveLeftRight = X,
        MoveForwardBackward = Y,
        MoveUpDown = Z
    }
}
