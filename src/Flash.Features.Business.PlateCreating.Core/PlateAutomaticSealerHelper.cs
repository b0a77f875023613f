using Flash.Common.Configuration;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;
using Flash.Module.Drawer;

namespace Flash.Features.Business.PlateCreating.Core;

/// <summary>
/// With the automatic sealer in use, a plate whose top seal is still on gets the top seal warning.
/// </summary>
public static class PlateAutomaticSealerHelper
{
    /// <summary>
    /// Reads the sealing sensor of the plate's drawer slot into <paramref name="plateInfo"/>; true when the warning was set.
    /// </summary>
    public static bool SetTopSealErrorIfNeeded(IPlate plate, FlashPlateInfo plateInfo, IDrawerModule[] drawerModules)
    {
        // top seal recognition is disabled in silent mode
        if (plate?.InitialPosition == null || plateInfo == null ||
            !ConfigurationHolder.Configuration.PlateAutomaticSealerEnabled || ConfigurationHolder.RuntimeMode.IsSilentModeEnabled)
        {
            return false;
        }

        var drawer = drawerModules.FirstOrDefault(d => d.ID == plate.InitialPosition.Module.ID);
        var topSealExist = drawer?.IsTopSealExist(plate.InitialPosition.DrawerSlot, out _);
        plateInfo.TopSealState = topSealExist == true ? TopSealState.TopSealOn : TopSealState.TopSealOff;

        if (plateInfo.TopSealState == TopSealState.TopSealOff)
        {
            return false;
        }

        plateInfo.ErrorStatus = ServiceResponseCode.TopSealOnErrorWarning;
        plate.ErrorStatus = ServiceResponseCode.TopSealOnErrorWarning;
        return true;
    }
}
