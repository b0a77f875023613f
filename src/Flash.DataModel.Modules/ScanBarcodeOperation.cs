/*
 * Reports whether the barcode scan of the given drawer is done. DrawerID receives its default when
 * it is missing during JSON deserialization.
 */
using Newtonsoft.Json;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public class ScanBarcodeOperation
{
    public ScanBarcodeOperation(bool isDone, int drawerId)
    {
        this.IsDone = isDone;
        this.DrawerID = drawerId;
    }

    public bool IsDone { get; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    public int DrawerID { get; }

    public override string ToString() => $"Scan Drawer: {this.DrawerID} IsDone: {this.IsDone}";
}
