/*
 * Base for tasks tied to a single plate, adding flags for thermocycler retrieval and automatic
 * sealing. ToString reads PlateInfo.Barcode directly, so it needs a non-null PlateInfo, though its
 * MicroplateReference may be null.
 */
using Flash.DataModel.Plates;

namespace Flash.DataModel.Tasks;

public abstract class TaskWithPlateBase : TaskBase
{
    protected TaskWithPlateBase(IPlateInfo plateInfo)
    {
        PlateInfo = plateInfo;
    }

    public IPlateInfo PlateInfo { get; }

    public bool IsRetrievingFromTc { get; set; }

    public bool IsAutomaticSealerUsed { get; set; }

    public override string ToString()
    {
        return $"{nameof(TaskWithPlateBase)}, barcode={PlateInfo.Barcode}, state= " +
               $"{State} plate_type={PlateInfo.MicroplateReference?.PlateType}";
    }
}
