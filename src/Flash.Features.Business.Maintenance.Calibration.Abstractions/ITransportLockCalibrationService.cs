/*
 * Reads and writes the taught transport-lock position inside a secure-for-transport module
 * sequence; setting returns the resulting sequence.
 */
using Flash.Common.Coordinate;
using Flash.Configuration.Sequence;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    public interface ITransportLockCalibrationService
    {
        ModuleSequence SetTransportLockCalibrationPosition(ModuleSequence secureForTransport, Coordinates teachingResults);

        Position3D GetTransportLockCalibrationPosition(ModuleSequence secureForTransport);
    }
}
