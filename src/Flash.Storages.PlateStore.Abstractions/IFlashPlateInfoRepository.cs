using System.Collections.Generic;
using Flash.DataModel.Suite;

namespace Flash.Storages.PlateStore.Abstractions
{
    /// <summary>
    /// The plate infos of the plates loaded in the drawers, by drawer slot.
    /// </summary>
    public interface IFlashPlateInfoRepository
    {
        FlashPlateInfo GetPlateInfoByBarcode(string barcode);

        FlashPlateInfo GetPlateInfoByUuid(string uuid);

        FlashPlateInfo GetPlateInfoByLocalization(int drawerId, int slotIndex);

        IEnumerable<FlashPlateInfo> GetPlatesByDrawerId(int drawerId);

        IEnumerable<FlashPlateInfoWithLocalization> GetAllPlateInfosWithLocalization();

        void UpdatePlateInfoByBarcode(string barcode, FlashPlateInfo flashPlateInfo);
    }
}
