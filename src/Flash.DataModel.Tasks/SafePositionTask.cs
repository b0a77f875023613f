namespace Flash.DataModel.Tasks;

/// <summary>
///     This task should be put in the queue when some service operation is required.
///     This is primarily used when the instrument has to move the plates into its safe position.
/// </summary>
public sealed class SafePositionTask : TaskBase
{
}
