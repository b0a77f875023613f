using Flash.DataModel.Plates;

namespace Flash.DataModel.Tasks;

/// <summary>
///     Task that moves any plate found in transfer mechanism into home position
/// </summary>
public class ClearAndHomeTask : TaskBase
{
    /// <summary>
    /// Name is not set here, so it stays null for this task.
    /// </summary>
    public ClearAndHomeTask(PlatePosition platePosition)
    {
        PlatePosition = platePosition;
    }

    /// <summary>
    /// Source position of plate
    /// </summary>
    public PlatePosition PlatePosition { get; set; }
}
