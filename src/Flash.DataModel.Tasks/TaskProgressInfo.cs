/*
 * Progress figures for one run step, shared with ProgressiveTaskBase. Remaining time is estimate
 * minus elapsed, for example 120 − 45 = 75, and goes negative once elapsed passes the estimate.
 */
using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Tasks;

public sealed class TaskProgressInfo
{
    public int ElapsedStepTime { get; set; }
    public int EstimatedTotalStepTime { get; set; }
    public ServiceResponseCode ErrorStatus { get; set; }
    public TaskState State { get; set; }

    public int RemainStepTime => EstimatedTotalStepTime - ElapsedStepTime;
}
