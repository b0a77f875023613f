using Flash.DataModel.Plates;

namespace Flash.Storages.PlateStore.Abstractions
{
    /// <summary>
    /// Which plate barcode is where: in the drawer slots, and in the other modules (the hand included).
    /// </summary>
    public interface IBarcodesTracker
    {
        string GetPlateBarcodeAt(int drawerId, int slotIndex);

        void SetPlateBarcodeAt(int drawerId, int slotIndex, string barcode);

        PlatePositionAtDrawer SearchBarcodeInDrawer(string barcode);

        bool IsPlateInDrawer(string barcode);

        void ReportPlatePosition(string moduleName, IPlateInfo plateInfo);

        void PlateLeftModule(string barcode);

        string GetModuleWithPlate(string barcode);

        IPlateInfo GetPlateInfo(string moduleName);

        bool IsPlateInTcModule(string barcode);

        void ClearAll();
    }
}
