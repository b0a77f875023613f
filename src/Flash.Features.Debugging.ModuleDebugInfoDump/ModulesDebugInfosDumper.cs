using Flash.Common.Services.HardwareInfo.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Debugging.ModuleDebugInfoDump
{
    /// <summary>
    /// Writes the debug infos of every module to a log (done when a module faults).
    /// </summary>
    public interface IModulesDebugInfosDumper
    {
        void Dump(ICSWLogger logger);
    }

    public sealed class ModulesDebugInfosDumper : IModulesDebugInfosDumper
    {
        private readonly IHardwareInfo _hardwareInfo;

        public ModulesDebugInfosDumper(IHardwareInfo hardwareInfo)
        {
            _hardwareInfo = hardwareInfo;
        }

        public void Dump(ICSWLogger logger)
        {
            foreach (var module in _hardwareInfo.AllModules)
            {
                logger.LogInfo($"Debug infos of {module.Name}: {string.Join("; ", module.GetDebugInfos())}");
            }
        }
    }
}
