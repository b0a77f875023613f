/*
 * Gives callers get and set access to the transport-lock calibration position. Each call asks the
 * injected command container for a TransportLockCalibrationCommand and forwards the sequence, and
 * the teaching results when setting, to it. The command is fetched anew on every call and never
 * cached here, so whichever instance the container supplies is the one used.
 */
using Flash.Common.Coordinate;
using Flash.Configuration.Sequence;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Core.TransportLock.Concrete;
using Flash.Features.Business.Maintenance.Common;

namespace Flash.Features.Business.Maintenance.Calibration.Core.TransportLock
{
    public class TransportLockCalibrationService : ITransportLockCalibrationService
    {
        private readonly IMaintenanceCommandContainer _commandContainer;

        public TransportLockCalibrationService(IMaintenanceCommandContainer commandContainer)
        {
            _commandContainer = commandContainer;
        }

        public ModuleSequence SetTransportLockCalibrationPosition(ModuleSequence secureForTransport, Coordinates teachingResults)
        {
            var c = _commandContainer.GetCommand<TransportLockCalibrationCommand>();
            // The sequence returned is the same object passed in.
            return c.SetPosition(secureForTransport, teachingResults);
        }

        public Position3D GetTransportLockCalibrationPosition(ModuleSequence secureForTransport)
        {
            var c = _commandContainer.GetCommand<TransportLockCalibrationCommand>();
            return c.GetPosition(secureForTransport);
        }
    }
}
