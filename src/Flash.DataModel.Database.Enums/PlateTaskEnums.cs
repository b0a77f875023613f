/*
 * Plate task statuses, numbered from 4001 under BaseEnum.TaskStatus, and reasons for state
 * changes, numbered from 4101 under BaseEnum.StateChange.
 */
using System.ComponentModel;

namespace Flash.DataModel.Database.Enums
{
    #region PlateTaskStatusEnum

    public enum PlateTaskStatusEnum
    {
        [Description("Running")]
        Running = 4001,

        [Description("Canceled")]
        Canceled = 4002,

        [Description("Finished")]
        Finished = 4003,

        [Description("Failed")]
        Failed = 4004,

        [Description("Waiting")]
        Waiting = 4005,

        // The same statuses as the plate management service names them.
        NEW = Waiting,
        /// <summary>
        /// Each alias shares the number of its target, so RUNNING and Running are both 4001,
        /// compare as equal, and parse to the same value.
        /// </summary>
        RUNNING = Running,
        FAIL = Failed,
        CANCELED = Canceled,
        COMPLETED = Finished
    }

    #endregion PlateTaskStatusEnum

    #region StateChangeEnum

    public enum StateChangeEnum
    {
        [Description("Pipeline")]
        Pipeline = 4101,

        [Description("User Triggered")]
        UserTriggered = 4102,

        [Description("SW Collapsed")]
        SWCollapsed = 4103,

        [Description(" HW Error")]
        HWError = 4104,

        /// <summary>
        /// These members have no Description attribute, so a lookup of that attribute finds none
        /// for them.
        /// </summary>
        MACHINE = 4105,
        NoAction = 4106,
        ScriptRun = 4107,
        USER_UNLOCK_RUN_FAIL = 4108,
        USER_UNLOCK_RUN_RETRY = 4109
    }

    #endregion StateChangeEnum
}
