using System;
using System.Collections.Generic;
using System.Linq;

namespace Flash.DataModel.Tasks;

/// <summary>
/// Task that opens drawer for identified plates and scans all barcodes on microplates
/// </summary>
public sealed class ScanBarcodeTask : TaskBase
{
    /// <summary>
    /// Same as the three-argument constructor with afterErrorClearing false. Result stays null
    /// until it is filled.
    /// </summary>
    public ScanBarcodeTask(int drawerID, bool[] platesPresence)
    {
        Name = "ScanBarcodeTask";
        DrawerID = drawerID;
        // The array is stored as given, so later changes by the caller show up here.
        PlatesPresence = platesPresence;
        AfterErrorClearing = false;
    }

    public ScanBarcodeTask(int drawerID, bool[] platesPresence, bool afterErrorClearing)
    {
        Name = "ScanBarcodeTask";
        DrawerID = drawerID;
        PlatesPresence = platesPresence;
        AfterErrorClearing = afterErrorClearing;
    }

    /// <summary>
    /// Specifies the ID of drawer that will be scanned. 1 for cold, 2 for hot.
    /// </summary>
    public int DrawerID { get; }

    /// <summary>
    /// Specifies what microplates within a drawer have to be scanned
    /// </summary>
    public bool[] PlatesPresence { get; }

    /// <summary>
    /// Specifies whether drawer status will be scanned. Default - false.
    /// </summary>
    public bool IsCheckingDrawerState { get; set; } = false;

    /// <summary>
    /// Storage for barcodes that have been scanned during task execution.
    /// </summary>
    public List<ScanBarcodeResult> Result { get; set; }

    /// <summary>
    /// Task is performed after clear error or not
    /// </summary>
    public bool AfterErrorClearing { get; set; }

    public override string ToString()
    {
        // A null presence array prints as empty brackets.
        var presences = PlatesPresence ?? Array.Empty<bool>();
        var plates = string.Join(", ",  presences.Select(x => x.ToString()));
        return $"Drawer Id: {DrawerID}, Plates: [{plates}]";
    }
}
