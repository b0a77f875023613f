using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.HandCalibration.Abstractions.ManualCalibration
{
    /// <summary>
    /// Jogging the hand to a target by hand and saving the position found into the target's sequence files.
    /// </summary>
    public interface IManualHandCalibrationService
    {
        Task<FloatPosition> MoveToInitialPositionAsync(string moduleName, int? slot = null, bool isBarcodeScannerPositionCalibration = false);

        Task<FloatPosition> EnterToTargetAsync(string moduleName, int? slot);

        Task<FloatPosition> EscapeFromTargetAsync(string moduleName, int? slot);

        Task<FloatPosition> MoveHandAsync(FloatPosition position);

        Task<FloatPosition> HomeHandAsync();

        void CancelCalibration();

        Task<string> ScanBarcode();

        ServiceResponseCode SavePosition();

        FloatPosition GetCurrentCalibrationPosition();

        FloatPosition GetSafeHandRecoveryCoordinates();
    }
}
