namespace Flash.DataModel.Modules
{
    /// <summary>
    /// State of the Prime-Roller module
    /// </summary>
    public enum PrimerRollerModuleState
    {
        // The module's other names of these states stand right after each (so that ToString gives the first name).
        /// <summary>
        /// No communication have been established with this module
        /// </summary>
        Uninitialized,
        /// <summary>
        /// UnInitialized differs from Uninitialized only in case; both are 0.
        /// </summary>
        UnInitialized = Uninitialized,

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
        /// UnClamped, Uncamp and Unclamped are all 4. Each alias resets the count, so Clamped
        /// follows as 5.
        /// </summary>
        Uncamp = UnClamped,
        Unclamped = UnClamped,

        /// <summary>
        /// The module has grip a plate
        /// </summary>
        Clamped,
        ClampP2 = Clamped,

        /// <summary>
        /// The module has grip a plate and near the starting position 
        /// </summary>
        ReadyToRoll,
        /// <summary>
        /// Values go on as ReadyToRoll and PrepareRoll 6, Rolling 7, AfterRoll and PostRoll 8, then
        /// Busy 9. Inserting a state shifts every later value.
        /// </summary>
        PrepareRoll = ReadyToRoll,

        /// <summary>
        /// The module is doing the rolling operation
        /// </summary>
        Rolling,

        /// <summary>
        /// The module has done rolling operation will need to park (need to de-clamp)
        /// </summary>
        AfterRoll,
        PostRoll = AfterRoll,

        /// <summary>
        /// Pending command and blocked for any operation until the pending command is completed :
        /// - HOMING
        /// </summary>
        Busy,

        /// <summary>
        /// Something goes wrong. Error code is provided
        /// </summary>
        Fault,
        Faulted = Fault,
        FaultPrimerRoller = Fault,

        /// <summary>
        /// The module is shutting down
        /// </summary>
        ShuttingDown,

        /// <summary>
        /// Maintenance is 12, after ShuttingDown (11). Fault, Faulted and FaultPrimerRoller are all
        /// 10.
        /// </summary>
        Maintenance
    }
}
