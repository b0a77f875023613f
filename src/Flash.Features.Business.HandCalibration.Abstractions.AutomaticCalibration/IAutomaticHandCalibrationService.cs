using System.Collections.Generic;
using Flash.Common.ServiceResponse;
using Flash.Configuration.Sequence;
using Flash.Features.Business.HandCalibration.Abstractions.Models;

namespace Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration
{
    /// <summary>
    /// Teaches the hand its positions at a drawer slot, the primer/roller and a thermocycler, in the background.
    /// </summary>
    public interface IAutomaticHandCalibrationService
    {
        ServiceResponseCode CalibrateHandToDrawer(string moduleName, int slot);

        ServiceResponseCode CalibrateHandToPrimer();

        ServiceResponseCode CalibrateHandToCycler(string moduleName);

        void CancelHandToModuleCalibration();

        /// <summary>
        /// The sequences the finished calibration made, null while it runs or when none ran.
        /// </summary>
        IDictionary<SequenceCacheKey, ModuleSequence> GetHandToModuleCalibrationResult();

        IList<GripperCalibrationState> GetCurrentState();
    }
}
