namespace Flash.Module.Common.States
{
    /// <summary>
    ///     The general base ModuleState
    ///     to prevent complexity, please largerly use the below state and aggregate related state to each module. (one by one don't really help)
    /// </summary>
    public enum ModuleState
    {
        Uninitialized,
        Initializing,
        Homing,
        Idle,
        Busy,
        Fault,
        ShuttingDown
    }
}
