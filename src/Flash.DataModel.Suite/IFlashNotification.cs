/*
 * Plate progress message keyed by Uuid, which is the only get-only property here; the others, such
 * as the remaining durations, step index, cycle and error, can be set.
 */
namespace Flash.DataModel.Suite
{
    public interface IFlashNotification : IFlashTaskParam
    {
        /// <summary>
        /// connecting plate to internal uuid
        /// </summary>
        string Uuid { get; }

        int EstimatedRemainingRunDuration { get; set; }

        int EstimatedRemainingStepDuration { get; set; }

        int RunStepIndex { get; set; }

        int LastCycle { get; set; }

        int Error { get; set; }

        string ModuleName { get; set; }

        string CreationDate { get; set; }

        string Notification { get; set; }
    }
}
