/*
 * Keeps a partial position as an axis-to-value map sorted by axis, so axes always iterate in the
 * order X, Y, Z. It gives positions value equality, a hash that matches it, and arithmetic axis by
 * axis. Clone copies the map. The + and - operators start from a clone of the left side and fold
 * in each axis of the right side, so neither operand changes.
 */
using System.Globalization;

namespace Flash.Common.Coordinate
{
    /// <summary>
    /// A position given on some axes only: a move leaves the axes it does not hold where they are.
    /// </summary>
    public class Coordinates : ICloneable
    {
        private readonly SortedDictionary<Axis, double> _values = new();

        public Coordinates()
        {
        }

        public Coordinates(double x, double y, double z)
        {
            _values[Axis.X] = x;
            _values[Axis.Y] = y;
            _values[Axis.Z] = z;
        }

        public double this[Axis axis]
        {
            // Reading an axis the position does not hold throws KeyNotFoundException, so check
            // HasAxis first.
            get => _values[axis];
            set => _values[axis] = value;
        }

        public ICollection<Axis> Axes => _values.Keys;

        public bool HasAxis(Axis axis) => _values.ContainsKey(axis);

        public object Clone()
        {
            var clone = new Coordinates();
            foreach (var (axis, value) in _values)
                clone[axis] = value;
            return clone;
        }

        /// <summary>Sums axis by axis; an axis held by one side only keeps its value.</summary>
        public static Coordinates operator +(Coordinates left, Coordinates right) => Combine(left, right, 1);

        public static Coordinates operator -(Coordinates left, Coordinates right) => Combine(left, right, -1);

        public static bool operator ==(Coordinates left, Coordinates right) =>
            left is null ? right is null : left.Equals(right);

        public static bool operator !=(Coordinates left, Coordinates right) => !(left == right);

        /// <summary>
        /// Two positions are equal only when they hold the same axes with exactly equal values. A
        /// missing axis differs from an axis set to 0: {X=1} is not equal to {X=1, Y=0}.
        /// </summary>
        public override bool Equals(object obj) =>
            obj is Coordinates other && _values.Count == other._values.Count &&
            _values.All(v => other._values.TryGetValue(v.Key, out var value) && value == v.Value);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            foreach (var (axis, value) in _values)
            {
                hash.Add(axis);
                hash.Add(value);
            }
            return hash.ToHashCode();
        }

        public override string ToString() =>
            string.Join(", ", _values.Select(v => $"{v.Key}={v.Value.ToString("F3", CultureInfo.InvariantCulture)}"));

        /// <summary>
        /// Example with sign -1: left {X=1, Y=2} and right {Y=5, Z=3} give {X=1, Y=-3, Z=-3}. X
        /// keeps its cloned value, Y is 2-5, and Z counts the missing left value as 0.
        /// </summary>
        private static Coordinates Combine(Coordinates left, Coordinates right, int sign)
        {
            var result = (Coordinates)left.Clone();
            foreach (var (axis, value) in right._values)
                result[axis] = (left.HasAxis(axis) ? left[axis] : 0) + sign * value;
            return result;
        }
    }
}
