/*
 * Declares the contract for building hand calibration sequences toward a target module from taught
 * coordinates, returning saved file paths.
 */
using System.Collections.Generic;

using Flash.Common.Coordinate;
using Flash.DataModel.Modules;

namespace Flash.Features.Business.Maintenance.Common
{
    public interface ISaveSequenceFileService
    {
        IEnumerable<(string path, string relativePath)> CreateAndSaveHandCalibrationSequences(
            ModuleType targetModuleType, string targetModuleName, Coordinates coordinates);
    }
}
