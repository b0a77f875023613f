using System.Collections.Generic;
using System.Linq;
using Flash.DataModel.Microplate;
using Flash.DataModel.Tasks;

namespace Flash.DataModel.Plates;

/// <summary>
/// A plate as the tasks carry it: its barcode, drawer slot, run order, and the tasks left to do
/// (the list its owner keeps; none when it has none).
/// </summary>
public sealed class PlateInfo : IPlateInfo
{
    private readonly List<TaskWithPlateBase> _remainingTasks;

    public PlateInfo(string barcode, IMicroplateReference microplateReference, List<TaskWithPlateBase> remainingTasks,
        PlatePositionAtDrawer initialPositionAtDrawer)
    {
        Barcode = barcode;
        MicroplateReference = microplateReference;
        _remainingTasks = remainingTasks;
        InitialPositionAtDrawer = initialPositionAtDrawer;
    }

    public string Uuid { get; set; }

    public string Barcode { get; }

    public string RunSequenceBy { get; set; }

    public IMicroplateReference MicroplateReference { get; set; }

    public int Priority { get; set; }

    public PlatePositionAtDrawer InitialPositionAtDrawer { get; }

    public IEnumerable<TaskWithPlateBase> RemainingTask => _remainingTasks ?? Enumerable.Empty<TaskWithPlateBase>();
}
