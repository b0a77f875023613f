/*
 * Immutable pair of a module name and an optional profile cycling index, visible only inside this
 * assembly.
 */
namespace Flash.Storages.Entities.Models;

internal class CyclingInfo
{
    public CyclingInfo(string tcModuleName, int? profileCyclingIndex)
    {
        TcModuleName = tcModuleName;
        ProfileCyclingIndex = profileCyclingIndex;
    }

    public string TcModuleName { get; }
    public int? ProfileCyclingIndex { get; }
}
