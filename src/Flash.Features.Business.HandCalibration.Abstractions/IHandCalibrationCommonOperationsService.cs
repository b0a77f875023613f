using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.HandCalibration.Abstractions
{
    /// <summary>
    /// The hand and clamper operations that servicing and hand calibration share; each runs when the maintenance checks pass.
    /// </summary>
    public interface IHandCalibrationCommonOperationsService
    {
        Task<ServiceResponseCode> ClampModuleAsync(string moduleName);

        Task<ServiceResponseCode> UnClampModuleAsync(string moduleName);

        Task<ServiceResponseCode> GripAsync();

        Task<ServiceResponseCode> UnGripAsync();

        Task<ServiceResponseCode> GripWithRecoveryAsync(FloatPosition handRecoverySafePosition);

        bool IsHandGripped();

        Task<ServiceResponseCode> HomeHandAsync();
    }
}
