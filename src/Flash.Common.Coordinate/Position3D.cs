namespace Flash.Common.Coordinate
{
    /// <summary>
    /// A point in the hand's space, e.g. a well's position on a plate or the hand's imaging position.
    /// </summary>
    public class Position3D
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }
    }
}
