using Flash.Common.ServiceResponse;
using Flash.DataModel.Microplate;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Tasks;
using System.Collections.Generic;

namespace Flash.DataModel.Plates
{
    /// <summary>
    /// The plate stored in the instrument is the remaining plate to track the process.
    /// In case of restarting, the instrument must retrieve this remaining plate.
    /// Keep in mind that the plate running through the instrument is not aware that the actual plate
    /// content actually is.
    /// </summary>
    public interface IPlate
    {
        IPlateInfo PlateInfo { get; }

        /// <summary>
        /// MicroplateMetadata built from a barcode that is too short leaves its fields unset, so
        /// they may be null.
        /// </summary>
        MicroplateMetadata Metadata { get; }

        IMicroplateReference MicroplateReference { get; }

        /// <summary>
        /// Each task has another interface in order to get information whether it's refer to prime, thermo, or imaging.
        /// For Thermo: temperatures and cycles.
        /// For Prime: stroke prime.
        /// For Imaging: exposure time.
        /// </summary>
        IList<RunStepBase> RunSteps { get; }

        /// <summary>
        /// Write-only: nothing on this interface reads the value back.
        /// </summary>
        int TotalTimeMillis { set; }

        /// <summary>
        /// Time remain for this plate to completetely finish all the cycle
        /// </summary>
        int PlateRemainTime { get; }

        /// <summary>
        /// This one means that the machine works on this plate for how long?
        /// This is basically not the plate itself, but the control module.
        /// </summary>
        int PlateElapsedTime { get; set; }

        PlatePositionAtDrawer InitialPosition { get; }

        /// <summary>
        /// Error status of the plate (which is more or less the same as module booked by plate error)
        /// </summary>
        ServiceResponseCode ErrorStatus { get; set; }

        /// <summary>
        /// User uuid who ordered the plate
        /// </summary>
        string RunBy { get; }

        PlateState ExecutionState { get; }

        /// <summary>
        /// Get the task assigned for this plate by the current runstep.
        /// Each task will get access to plate carry by the structure itself
        /// and reference of current runstep.
        /// </summary>
        /// <param name="runStep"></param>
        /// <returns></returns>
        ProgressiveTaskBase GetTask(RunStepBase runStep);

        /// <summary>
        /// This is separate from the PlateState.IsRunning extension, which takes the state as an
        /// argument.
        /// </summary>
        bool IsRunning();

        /// <summary>
        /// The only way to change MicroplateReference through this interface; the property itself
        /// is read-only.
        /// </summary>
        void SetMicroplateReference(IMicroplateReference microplateReference);

        /// <summary>
        /// Only to be used in Prod and Lib apps. Sets the plate priority as required.
        /// </summary>
        /// <param name="priority">The new priority</param>
        void ModifyPriority(int priority);

        /// <summary>
        /// Indicates whether the processing of the plate has been started already.
        /// </summary>
        public bool IsProcessingStarted { get; }
    }

    /// <summary>
    /// Add these lines into ABE database with these IDs.
    /// </summary>
    public enum PlateState
    {
        /// <summary>
        /// 0 is IDLE, so a PlateState that was never assigned reads as IDLE.
        /// </summary>
        IDLE = 0,               // will be set by InstrumentScanCommand, also by the InstrumentService
                                // after starting the plate.
        RUN_REQUESTED = 1,      // requested to the InstrumentCommmad by
                                // user or scheduled run of next plate using prolim command.
        RUNNING = 2,            // InstrumentService sets the RUNNING state after the plate has STARTED
                                // in the plate booking (StartQueuedPlatesAsync).
        RUN_COMPLETED = 3,      // InstrumentService sets the state when all task have been completed
                                // (checking in InstrumentScanCommand).
        ABORTED = 4,            // InstrumentScanCommand sets this state after ABORT_REQUESTED.
        STOPPED = 5,            // InstrumentScanCommand sets this state after STOP_REQUESTED (challenge: stopped instead of aborted).
        /// <summary>
        /// The extensions count ABORT_REQUESTED and STOP_REQUESTED as running, and CanAbort is
        /// false for both.
        /// </summary>
        ABORT_REQUESTED = 6,    // requested by the user.
        STOP_REQUESTED = 7,     // requested by the user (challenge: initially assigned, but never used).
        /// <summary>
        /// ABORT_FAILED counts as completed and as not running.
        /// </summary>
        ABORT_FAILED = 8,       // InstrumentScanCommand sets this state after ABORT_REQUESTED
                                // when the plate is already BACK TO MACHINE
                                // and plate cannot be aborted as usual.
        STOP_FAILED = 9,        // never used as there is no current path that sets the state back to IDLE.

        // STOP_REQUESTED and ABORT_REQUESTED drop instantly when the matching check, e.g.
        // HasBacktoMachine, has been passed.,

        // States as the plate sequencer and the plate services name them. The state is sent by name, so each is a value of its own.
        Idle = 10,
        /// <summary>
        /// Values continue implicitly from Idle = 10: Queued 11, Running 12, Aborted 14, Completed
        /// 20, Stopped 25, up to Repeating at 32. Inserting a member shifts every later value.
        /// </summary>
        Queued,
        /// <summary>
        /// Running (12) and RUNNING (2), Aborted (14) and ABORTED (4), and Stopped (25) and STOPPED
        /// (5) differ only in case. Names must be matched case-sensitively.
        /// </summary>
        Running,
        Aborting,
        Aborted,
        Success,
        Failed,
        Error,
        AbortedWithPendingError,
        FailedWithPendingError,
        Completed,
        Faulted,
        Waiting,
        /// <summary>
        /// None is 23, not the default; an unset PlateState is IDLE (0).
        /// </summary>
        None,
        Preparing,
        Stopped,
        Active,
        Inactive,
        RunAborted,
        Successful,
        RunSuccessful,
        InProgress,
        /// <summary>
        /// Ready is declared after this member and takes Running's value (12) rather than 33. A
        /// switch cannot have cases for both Ready and Running.
        /// </summary>
        Repeating,

        // the task sequencer swaps the priorities of started plates (a plate waiting for a module is Running too)
        Ready = Running
    }
}
