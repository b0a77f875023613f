using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.HandCalibration.Abstractions.GripperCalibration
{
    /// <summary>
    /// Calibrates the gripper's activated position and saves it in the hand's settings.
    /// </summary>
    public interface IHandGripperCalibrationService
    {
        /// <summary>
        /// Homes the hand and, when asked and the hand holds no plate, ungrips and grips once.
        /// </summary>
        ServiceResponseCode PrepareHandToCalibration(bool doUngrip);

        Task<ServiceResponseCode> GripAsync(double activatedPosition);

        ServiceResponseCode SaveActivatedPosition(double activatedPosition, out string fileName, out string fileContent);

        string GetHandModuleName();
    }
}
