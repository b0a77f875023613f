using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;

namespace Flash.DataModel.Tasks;

/// <summary>
/// Base for run steps that report progress through a shared TaskProgressInfo object. The task's
/// State and ErrorCode read and write that object, so whoever holds the same TaskProgressInfo sees
/// the same values. The constructor marks steps that were already completed as done and all others
/// as queued.
/// </summary>
public abstract class ProgressiveTaskBase : TaskWithPlateBase
{
    protected ProgressiveTaskBase(int runStepIndex, bool isCompleted, TaskProgressInfo taskProgressInfo,
        IPlateInfo plateInfo) : base(plateInfo)
    {
        RunStepIndex = runStepIndex;
        TaskProgressInfo = taskProgressInfo;

        // A completed step gets its elapsed time set to the estimate, so RemainStepTime reads 0.
        // taskProgressInfo must be non-null here, since it is written to directly.
        if (isCompleted)
        {
            taskProgressInfo.State = TaskState.Completed;
            taskProgressInfo.ElapsedStepTime = taskProgressInfo.EstimatedTotalStepTime;
        }
        else
        {
            taskProgressInfo.State = TaskState.Queued;
        }
    }

    public int RunStepIndex { get; }
    public TaskProgressInfo TaskProgressInfo { get; }

    public override ServiceResponseCode ErrorCode
    {
        get => TaskProgressInfo.ErrorStatus;
        set => TaskProgressInfo.ErrorStatus = value;
    }

    public override TaskState State
    {
        get => TaskProgressInfo.State;
        // TaskBase's constructor assigns State before this constructor has stored
        // TaskProgressInfo, and that assignment reaches this override. The null check lets that
        // early write pass harmlessly.
        set
        {
            if (TaskProgressInfo != null)
            {
                TaskProgressInfo.State = value;
            }
        }
    }

    public override string ToString()
    {
        return $"{base.ToString()} state={State} errCode={ErrorCode}";
    }
}
