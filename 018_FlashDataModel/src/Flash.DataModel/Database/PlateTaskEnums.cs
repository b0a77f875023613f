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
    }

    #endregion StateChangeEnum
}
