using System.Collections.Generic;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// A module providing debug information
    /// </summary>
    public interface IModuleWithDebugInfos
    {
        /// <summary>
        /// Returns a read-only list, so callers cannot add or remove entries through it.
        /// </summary>
        IReadOnlyList<ModuleDebugInfo> GetDebugInfos();
    }
}
