namespace Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration
{
    public static class AutomaticHandCalibration
    {
        /// <summary>
        /// The log prefix of the automatic hand calibration.
        /// </summary>
        public const string AHComponent = "[AutomaticHandCalibration]";
    }
}
