namespace Flash.DataModel.Modules
{
    /// <summary>
    /// State of the Prime-Roller module
    /// </summary>
    public enum PrimerRollerModuleState
    {
        /// <summary>
        /// No communication have been established with this module
        /// </summary>
        Uninitialized,

        /// <summary>
        /// Module has been initialized, sensors ready to use
        /// </summary>
        Initialized,

        /// <summary>
        /// Prime roller module is in process of Homing
        /// </summary>
        Homing,

        /// <summary>
        /// Homing have been completed
        /// </summary>
        Homed,

        /// <summary>
        /// Module no longer grip a plate
        /// This indicates the module is doing unclamp sequence if IsReadyToMove is false
        /// </summary>
        UnClamped,

        /// <summary>
        /// The module has grip a plate
        /// </summary>
        Clamped,

        /// <summary>
        /// The module has grip a plate and near the starting position 
        /// </summary>
        ReadyToRoll,

        /// <summary>
        /// The module is doing the rolling operation
        /// </summary>
        Rolling,

        /// <summary>
        /// The module has done rolling operation will need to park (need to de-clamp)
        /// </summary>
        AfterRoll,

        /// <summary>
        /// Pending command and blocked for any operation until the pending command is completed :
        /// - HOMING
        /// </summary>
        Busy,

        /// <summary>
        /// Something goes wrong. Error code is provided
        /// </summary>
        Fault,

        /// <summary>
        /// The module is shutting down
        /// </summary>
        ShuttingDown,

        UnInitialized,
        Unclamped,
        Uncamp,
        ClampP2,
        PrepareRoll,
        PostRoll,
        Maintenance,
        Faulted,
        FaultPrimerRoller
    }
}
