using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Suite;

namespace Flash.Features.LowLevel.PlateOwnership.Abstractions
{
    /// <summary>
    /// Whether the logged user may act on a loaded plate with a permission that is limited to the plate's owners.
    /// </summary>
    public interface IPlatePermissionInfoService
    {
        Result UserHasPermissionToPlate(FlashPlateInfo flashPlate, NorvoLioPermission permission);
    }
}
