/*
 * Carries the three axes as floats and narrows doubles to float when it is built.
 */
namespace Flash.Common.Coordinate
{
    /// <summary>
    /// The hand position as the maintenance UI sends and shows it.
    /// </summary>
    public class FloatPosition
    {
        public FloatPosition()
        {
        }

        public FloatPosition(double x, double y, double z)
        {
            X = (float)x;
            Y = (float)y;
            Z = (float)z;
        }

        /// <summary>
        /// Needs all three axes: a Coordinates missing one throws from its indexer before the
        /// position is built.
        /// </summary>
        public FloatPosition(Coordinates coordinates)
            : this(coordinates[Axis.X], coordinates[Axis.Y], coordinates[Axis.Z])
        {
        }

        public float X { get; set; }

        public float Y { get; set; }

        public float Z { get; set; }

        /// <summary>
        /// Formats with the current culture, unlike Coordinates.ToString.
        /// </summary>
        public override string ToString() => $"X={X:F3}, Y={Y:F3}, Z={Z:F3}";
    }
}
