using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.HandCalibration.Abstractions.Models
{
    /// <summary>
    /// How a retrieve with automatic calibration ended, and where the hand gripped the plate when it did.
    /// </summary>
    public class RetrieveAutoCalibrationResult
    {
        public RetrieveAutoCalibrationResult(ServiceResponseCode code)
        {
            Code = code;
        }

        public ServiceResponseCode Code { get; }

        public Coordinates FinalCoordinates { get; set; }
    }
}
