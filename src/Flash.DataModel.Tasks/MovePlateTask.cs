/*
 * Moves a plate, by default returning it, using the plate held by TaskWithPlateBase. The move type
 * and whether to use the alternative unclamp are fixed at construction and read by the code that
 * runs the task.
 */
using Flash.DataModel.Plates;

namespace Flash.DataModel.Tasks;

public sealed class MovePlateTask : TaskWithPlateBase
{
    public MovePlateTask(IPlateInfo plateInfo, ReturnTaskType type = ReturnTaskType.ReturnPlate,
        bool useAlternativeUnclamp = false) : base(plateInfo)
    {
        Name = "MovePlateTask";
        Type = type;
        UseAlternativeUnclamp = useAlternativeUnclamp;
    }

    public ReturnTaskType Type { get; }
    public bool UseAlternativeUnclamp { get; }

    public override string ToString()
    {
        return $"Type: {Type}";
    }
}
