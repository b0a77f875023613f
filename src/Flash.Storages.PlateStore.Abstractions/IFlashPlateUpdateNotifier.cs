using System.Threading.Tasks;
using Flash.DataModel.Suite;

namespace Flash.Storages.PlateStore.Abstractions
{
    /// <summary>
    /// Keeps the plate info of a drawer slot and tells the UI that it changed.
    /// </summary>
    public interface IFlashPlateUpdateNotifier
    {
        Task NotifyUpdatePlateAt(int drawerId, int slotIndex, FlashPlateInfo flashPlateInfo);

        Task NotifyUpdatePlateByBarcode(string barcode, FlashPlateInfo flashPlateInfo);

        Task NotifyClearPlateAt(int drawerId, int slotIndex);
    }
}
