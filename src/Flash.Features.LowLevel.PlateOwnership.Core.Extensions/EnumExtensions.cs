/*
 * Extension giving the declared name of a NorvoLioPermission value, used to match permissions held
 * as strings.
 */
using System;
using Flash.DataModel.Norvolio.Enums.Permissions;

namespace Flash.Features.LowLevel.PlateOwnership.Core.Extensions
{
    public static class EnumExtensions
    {
        public static string GetPermissionName (this NorvoLioPermission permission)
        {
            return Enum.GetName(typeof(NorvoLioPermission), permission);
        }
    }
}
