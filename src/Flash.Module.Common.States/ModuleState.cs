namespace Flash.Module.Common.States
{
    /// <summary>
    ///     The general base ModuleState
    ///     to prevent complexity, please largerly use the below state and aggregate related state to each module. (one by one don't really help)
    /// </summary>
    public enum ModuleState
    {
        // The modules name some of these states otherwise; each other name stands right after its state,
        // so that ToString gives the first name.
        Uninitialized,
        /// <summary>
        /// Each alias has the value of its state, so comparing or switching cannot tell Unknown,
        /// Stopped or Initial apart from Uninitialized.
        /// </summary>
        Unknown = Uninitialized,
        Stopped = Uninitialized,
        Initial = Uninitialized,
        Initializing,
        Homing,
        Idle,
        Ready = Idle,
        Standby = Idle,
        Deactivated = Idle,
        Busy,
        Fault,
        Faulted = Fault,
        ShuttingDown,

        /// <summary>
        /// Initialized, not homed yet.
        /// </summary>
        Initialized,
        /// <summary>
        /// Initialized takes the value after ShuttingDown, so NotReady is distinct from Idle and
        /// Ready.
        /// </summary>
        NotReady = Initialized
    }
}
