/*
 * Static lookups over drawer modules, used to find an unbooked drawer by name and to list the
 * empty slots of each drawer.
 */
using Flash.DataModel.Modules;
using Flash.Module.Drawer;

namespace Flash.Features.Business.LabAutomation.Core;

internal static class DrawerHelper
{
    public static IDrawerModule? GetDrawerModule(string drawerName, IEnumerable<IDrawerModule> drawers)
    {
        return drawers.FirstOrDefault(c => c.Name == drawerName && c is { Booked: false });
    }

    public static bool CanBook(string drawerName, IEnumerable<IDrawerModule> drawers)
    {
        // Unlike GetDrawerModule, this also requires the drawer to be idle and retracted.
        return drawers.Any(c => c.Name == drawerName && c is { CurrentState: DrawerModuleState.IdleRetracted, Booked: false });
    }

    /// <summary>
    /// ToDictionary throws on duplicate drawer names. Each slot list is lazy, so it reflects plate
    /// presence at the time it is enumerated, not when this method is called.
    /// </summary>
    public static Dictionary<string, IEnumerable<int>> GetDrawersFreeSlots(IEnumerable<IDrawerModule> drawers) =>
        drawers.ToDictionary(c => c.Name, v => v.Slots.Where(x => x.IsPlatePresentInSlot is false).Select(z => z.SlotIndex));
}
