namespace Flash.DataModel.Modules
{
    /// <summary>
    /// State of the Thermocycler module
    /// </summary>
    public enum TCModuleState
    {
        // The module's other names of these states stand right after each (so that ToString gives the first name).
        /// <summary>
        /// No communication have been established with this module
        /// </summary>
        Uninitialized = 0,

        /// <summary>
        /// Module has been initialized, sensors ready to use
        /// </summary>
        Initialized,
        /// <summary>
        /// Idle here is 1, the same as Initialized. In DrawerModuleState, Idle is a value of its
        /// own.
        /// </summary>
        Idle = Initialized,

        /// <summary>
        /// Thermocycler module has done homing
        /// </summary>
        Homed,

        /// <summary>
        /// Module no longer grip a plate
        /// </summary>
        UnClamped,
        Unclamped = UnClamped,

        /// <summary>
        /// The module has grip a plate
        /// </summary>
        Clamped,

        /// <summary>
        /// Module has grip a 1/2 plate and no longer allow to eject, waiting for thermo profile
        /// </summary>
        HalfClamped,

        /// <summary>
        /// Doing The Thermo PCR profile
        /// </summary>
        ThermoEnabled,
        /// <summary>
        /// Activated shares 6 with ThermoEnabled, and Cooling shares 7 with CoolingDown.
        /// </summary>
        Activated = ThermoEnabled,

        /// <summary>
        /// The module cool-down and waiting for plate unload
        /// </summary>
        CoolingDown,
        Cooling = CoolingDown,

        /// <summary>
        /// Something goes wrong. Error code is provided
        /// </summary>
        Fault,
        Faulted = Fault,
        /// <summary>
        /// Fault, Faulted and TCError are 8. ShuttingDown follows as 9 and Busy as 10, so inserting
        /// a state above shifts them.
        /// </summary>
        TCError = Fault,

        /// <summary>
        /// The module is shutting down
        /// </summary>
        ShuttingDown,

        /// <summary>
        /// The module is busy performing some task
        /// </summary>
        Busy
    }
}
