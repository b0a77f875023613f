using Flash.DataModel.Suite;

namespace Flash.Storages.PlateStore.Abstractions
{
    /// <summary>
    /// A plate info with the drawer slot it is loaded in.
    /// </summary>
    public sealed class FlashPlateInfoWithLocalization
    {
        public FlashPlateInfoWithLocalization(int drawerId, int slotIndex, FlashPlateInfo flashPlateInfo)
        {
            DrawerId = drawerId;
            SlotIndex = slotIndex;
            FlashPlateInfo = flashPlateInfo;
        }

        public int DrawerId { get; }

        public int SlotIndex { get; }

        public FlashPlateInfo FlashPlateInfo { get; }
    }
}
