/*
 * Extends IModule<TStateType> with calls to save statistics, count module usage and update a
 * calibration date.
 */
using Flash.DataModel.Modules;

namespace Flash.Module.Common
{
    public interface IModuleWithStatistics<TStateType> : IModule<TStateType>
    {
        void SaveStatistics();

        void IncrementModuleUsageCount();

        void UpdateCalibrationDate();
    }
}
