using Flash.Common.ServiceResponse;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Tasks;
using Newtonsoft.Json;

namespace Flash.DataModel.RunSteps
{
    /// <summary>
    /// A step of the plate's run as Suite gives it (PlateTaskJsonConverter picks the kind). The task that executes
    /// the step gets the step's progress info, so the step's status and error follow the task's.
    /// </summary>
    public abstract class RunStepBase
    {
        private readonly TaskProgressInfo _taskProgressInfo = new() { State = TaskState.Queued };

        public int Index { get; set; }

        public TaskState Status
        {
            get => _taskProgressInfo.State;
            set => _taskProgressInfo.State = value;
        }

        public ServiceResponseCode ErrorStatus
        {
            get => _taskProgressInfo.ErrorStatus;
            set => _taskProgressInfo.ErrorStatus = value;
        }

        public bool IsCompleted => Status == TaskState.Completed;

        /// <summary>
        /// Estimated time left for the step, in the unit of <see cref="TaskProgressInfo"/>.
        /// </summary>
        public int EstimatedStepDuration => _taskProgressInfo.RemainStepTime;

        [JsonIgnore]
        public string TaskName => GetTaskProfileType().ToString();

        public abstract TaskProfileTypeEnum GetTaskProfileType();

        public TaskProgressInfo GetTaskProgressInfoInstance() => _taskProgressInfo;

        public void ResetTaskProgress()
        {
            _taskProgressInfo.ElapsedStepTime = 0;
        }
    }
}
