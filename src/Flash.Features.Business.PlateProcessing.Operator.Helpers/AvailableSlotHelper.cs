using System.Collections.Generic;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Plates;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.PlateProcessing.Operator.Helpers
{
    /// <summary>
    /// The drawer slots a plate can be put back into: of a drawer without fault, without error, without a plate in it and
    /// not kept for a plate that is out of its slot.
    /// </summary>
    public sealed class AvailableSlotHelper : IAvailableSlotHelper
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IBarcodesTracker _barcodesTracker;

        public AvailableSlotHelper(IHardwareInfo hardwareInfo, IBarcodesTracker barcodesTracker)
        {
            _hardwareInfo = hardwareInfo;
            _barcodesTracker = barcodesTracker;
        }

        public IList<PlatePositionAtDrawer> GetAllAvailableSlots() =>
            _hardwareInfo.DrawerModules
                .Where(drawer => !drawer.IsFaulted)
                .SelectMany(drawer => drawer.Slots
                    .Where(slot => !slot.IsPlatePresentInSlot
                                   && slot.Status == ServiceResponseCode.Success
                                   && string.IsNullOrEmpty(_barcodesTracker.GetPlateBarcodeAt(drawer.ID, slot.SlotIndex)))
                    .Select(slot => new PlatePositionAtDrawer(drawer, slot.SlotIndex)))
                .ToList();
    }
}
