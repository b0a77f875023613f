/*
 * Generates hand calibration sequences for a target module and persists each one through the
 * config file saver. It takes the hand module's name from hardware info and loads the hand
 * templates for the target module type from the cache. It passes them with the taught coordinates
 * to MechanicalResultSequenceGenerator, then saves each resulting sequence under its cache key.
 */
using System.Collections.Generic;

using Flash.Common.Coordinate;
using Flash.DataModel.Modules;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Common.Services.HardwareInfo.Abstractions;

using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Common
{
    public class SaveSequenceFileService : ISaveSequenceFileService
    {
        private readonly ICSWLogger _logger;
        private readonly IHardwareInfo _hardwareInfo;
        private readonly ICacheService _cacheService;
        private readonly IConfigFileSaver _configFileSaver;

        public SaveSequenceFileService(IHardwareInfo hardwareInfo, ICacheService cacheService,
            IConfigFileSaver configFileSaver, ICSWLogger logger)
        {
            _logger = logger;
            _hardwareInfo = hardwareInfo;
            _cacheService = cacheService;
            _configFileSaver = configFileSaver;
        }

        /// <summary>
        /// This is an iterator, so nothing runs, not even the log line, until the result is
        /// enumerated. Each new enumeration redoes the generation and saves again.
        /// </summary>
        public IEnumerable<(string path, string relativePath)> CreateAndSaveHandCalibrationSequences(
            ModuleType moduleType, string targetModuleName, Coordinates coordinates)
        {
            var moduleName = _hardwareInfo.HandModule.Name;
            _logger.LogInfo($"Save sequences [module={moduleName}, targetModule={targetModuleName}, targetModuleType={moduleType}]");
            var sequenceTemplateList = _cacheService.GetHandSequenceTemplate(moduleType);

            var sequences = MechanicalResultSequenceGenerator.GenerateSequences(
                sequenceTemplateList, moduleName, targetModuleName, coordinates);

            foreach (var sequencePair in sequences)
            {
                // One file is saved per distinct generated key, and its path pair is yielded right
                // after that save.
                yield return _configFileSaver.Save(sequencePair.Value, sequencePair.Key);
            }
        }
    }
}
