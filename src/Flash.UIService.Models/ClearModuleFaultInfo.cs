/*
 * Settable model that pairs drawer slot information with a module name; it is excluded from code
 * coverage.
 */
using Flash.DataModel.Service;
using System.Diagnostics.CodeAnalysis;

namespace Flash.UIService.Models
{
    [ExcludeFromCodeCoverage]
    public class ClearModuleFaultInfo
    {
        public DrawerSlotInfo SlotInfo { get; set; }

        public string ModuleName { get; set; }

        public ClearModuleFaultInfo()
        {
        }
    }
}
