namespace Flash.DataModel.Suite
{
    /// <summary>
    /// this table contains the states in which the plate can be in.
    /// The first drafted, then in defined, then loaded, then running,
    /// then finally either completed or failed.
    /// </summary>
    public enum FlashPlateStatus
    {
        /// <summary>
        /// Values run from 0 in declaration order; inserting a member shifts the number of every
        /// member after it.
        /// </summary>
        DRAFTED,

        DEFINED,

        LOADED,

        RUNNING,

        RUN_COMPLETED,

        RUN_FAILED,

        RUN_STOPPED,

        PlateCreated
    }
}
