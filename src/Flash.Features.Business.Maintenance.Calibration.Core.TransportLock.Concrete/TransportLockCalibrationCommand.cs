/*
 * Reads and writes the 3D position stored in a module sequence by handing both jobs to
 * MechanicalResultSequenceGenerator. The command keeps no state of its own, so one instance can
 * serve every call.
 */
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Configuration.Sequence;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.Common;

namespace Flash.Features.Business.Maintenance.Calibration.Core.TransportLock.Concrete
{
    public sealed class TransportLockCalibrationCommand : ICommand
    {
        public Position3D GetPosition(ModuleSequence secureForTransport)
        {
            return MechanicalResultSequenceGenerator.GetSequence3DPosition(secureForTransport);
        }

        public ModuleSequence SetPosition(ModuleSequence secureForTransport, Coordinates teachingResults)
        {
            MechanicalResultSequenceGenerator.SetSequence3DPosition(secureForTransport, teachingResults);

            // Hands back the very object it was given, not a copy.
            return secureForTransport;
        }

        public Task RunAsync()
        {
            // There is nothing to execute, so an already-completed task is returned.
            return Task.CompletedTask;
        }
    }
}
