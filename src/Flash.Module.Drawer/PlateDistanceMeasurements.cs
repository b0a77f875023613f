/*
 * Holds two ToF readings for one slot and decides from them whether a plate appeared or left.
 * SetValue fills the base value first and afterward only the current value. CalculatePlateChange
 * compares the two against a threshold, and ClearValues resets both so the next reading becomes a
 * new base.
 */
using System;
using System.ComponentModel;
using Talbetra.Flash.Common.Logger;

namespace Flash.Module.Drawer
{
    public class PlateDistanceMeasurements
    {
        private readonly ICSWLogger _logger;
        private readonly string _slotShort;

        public PlateDistanceMeasurements(int drawerId, int slotIndex, ICSWLogger logger)
        {
            _logger = logger;
            // Log prefix, e.g. D1S2 for drawer 1, slot 2.
            _slotShort = $"D{drawerId}S{slotIndex}";
        }

        /// <summary>
        /// Actually scanned ToF value
        /// </summary>
        [Description("Actually scanned ToF value")]
        private double? CurrentReadingValue { get; set; }

        /// <summary>
        /// Base value ToF which will be compared to actually scanned ToF value. 
        ///     If no lastReadingValue, currentReadingValue is assigned to lastReadingValue
        /// </summary>
        [Description("Base value ToF which will be compared to actually scanned ToF value. \n" +
                     "    If no lastReadingValue, currentReadingValue is assigned to lastReadingValue")]
        private double? LastReadingValue { get; set; }

        public override string ToString() => $"{_slotShort}: LastReadingValue:{LastReadingValue} CurrentReadingValue:{CurrentReadingValue}";

        public bool? CalculatePlateChange(double tofThreshold, ref bool plateState)
        {
            _logger.LogDebug($"{_slotShort}, values: afterAction {CurrentReadingValue:N}; base {LastReadingValue:N}; tofThreshold: {tofThreshold};");

            // No decision until both a base and a current reading exist.
            if (LastReadingValue is null || CurrentReadingValue is null)
            {
                return null;
            }
            // A drop of at least the threshold means plate present. Example: base 100, threshold
            // 20, current 80 or less gives true.
            if (CurrentReadingValue <= LastReadingValue - tofThreshold)
            {
                plateState = true;
                _logger.LogDebug($"{_slotShort}, status changed. Plate present: {plateState}");
                return true;
            }
            // A rise of at least the threshold means plate removed, e.g. base 100, threshold 20,
            // current 120 or more.
            if (CurrentReadingValue >= LastReadingValue + tofThreshold)
            {
                plateState = false;
                _logger.LogDebug($"{_slotShort}, status changed. Plate present: {plateState}");
                return true;
            }
            // Reached when the difference is smaller than the threshold in both directions, e.g.
            // base 100, current 90, threshold 20.
            if (Math.Abs(LastReadingValue.Value - CurrentReadingValue.Value) <= tofThreshold)
            {
                _logger.LogDebug(_slotShort + ", status didn't changed");
                return false;
            }

            // Reached only when a reading or the threshold is NaN, since every comparison is then
            // false.
            return null;
        }

        public void ClearValues()
        {
            _logger.LogDebug($"{_slotShort}, values before clear: afterAction {CurrentReadingValue:N}; base {LastReadingValue:N};");

            LastReadingValue = null;
            CurrentReadingValue = null;
        }

        public void SetValue(double value)
        {
            _logger.LogDebug($"{_slotShort}, values before set: afterAction {CurrentReadingValue:N}; base {LastReadingValue:N}; newValue {value:N}");

            // The base stays fixed after the first reading, so each comparison is against the
            // first reading since the last clear.
            if (LastReadingValue is null)
                LastReadingValue = value;
            else
                CurrentReadingValue = value;
        }
    }
}
