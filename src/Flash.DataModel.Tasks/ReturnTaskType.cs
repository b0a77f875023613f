namespace Flash.DataModel.Tasks
{
    /// <summary>
    /// Values run from 0 in declaration order, so ReturnPlate is the default of an unset field.
    /// </summary>
    public enum ReturnTaskType
    {
        /// <summary>
        /// The last task of the plate: normal run.
        /// After the plate is returned into the drawer, there will be no more task given for it.
        /// </summary>
        ReturnPlate,

        /// <summary>
        /// This task is reserved for optimization purposes (if there are two or more plates on H1)
        /// </summary>
        Optimization,

        /// <summary>
        /// On scheduling is quiet done before the plate is(will be) retrieved to H1 from the drawer.
        /// This task ensure that the H1 is idle right now. And the following plate can be scheduled anytime.
        /// </summary>
        SimplyMovePlate,

        /// <summary>
        /// The last task of the plate (normal run) because it comes from error or user clear-out.
        /// After the plate is returned into the drawer, there will be no more task given for it.
        /// The plate is only in the grip and not ejected yet.
        /// </summary>
        SubsequentErrorReturnPlate,

        /// <summary>
        /// ReturnPlateToDrawer and ReturnPlateAfterRun are separate values from ReturnPlate above.
        /// </summary>
        ReturnPlateToDrawer,
        Normal,
        EmergencyRestore,
        ReturnPlateAfterRun,
        PreReturnPlateFromWorkcell,
        PreReturnPlateFromDrawer,
        PlateIsNotRelocated,
        AtDrawer
    }
}
