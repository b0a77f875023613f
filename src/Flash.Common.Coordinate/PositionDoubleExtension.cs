using System;

namespace Flash.Common.Coordinate
{
    public static class PositionDoubleExtension
    {
        /// <summary>
        /// A position (mm) rounded to the given number of decimals, as positions are logged and compared.
        /// </summary>
        public static double ToPrecisionOfPositionDouble(this double value, int decimals) => Math.Round(value, decimals);
    }
}
