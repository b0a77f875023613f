namespace Flash.DataModel.Modules
{
    /// <summary>
    /// See FFD State Machine
    /// </summary>
    public enum DrawerModuleState
    {
        /// <summary>
        /// UNINITIALIZED. No communication has been established with the drawer.
        /// </summary>
        Uninitialized,

        // The drawer module's name of the same state (right after it, so that ToString gives the first name).
        NotInitialized = Uninitialized,

        /// <summary>
        /// INITIALIZING. Establishing communication. Syncing state, querying firmware version, power supply monitoring. Measurements.
        /// </summary>
        Initializing,

        /// <summary>
        /// HOMING. Driving the axis towards the opening home position, with very low current.
        /// </summary>
        Homing,

        /// <summary>
        /// Ejected. Axis in ejected position (open drawer).
        /// </summary>
        Ejected,

        /// <summary>
        /// Incomplete move. A drawer movement was not completed, and needs to be homed.
        /// </summary>
        IncompleteMove,

        /// <summary>
        /// Retracted. Axis in retracted position (closed drawer).
        /// </summary>
        Retracted,

        /// <summary>
        /// Move procedure started. The direction might be as per last desired position or the opposite (if currently engaged in motion and interruption is allowed).
        /// </summary>
        Busy,

        /// <summary>
        /// Shutting down. Calling the drawer module's shut down
        /// </summary>
        ShuttingDown,

        /// <summary>
        /// Fault. A fatal error has been detected. User needs to power cycle.
        /// </summary>
        Fault,

        // States as the drawer module and its users name them. The state is sent by name, so each is a value of its own.
        Idle,
        /// <summary>
        /// Values are implicit and continue from Fault (8): Idle 9, IdleEjected 10, IdleRetracted
        /// 11, Moving 12, InternalServiceError 13.
        /// </summary>
        IdleEjected,
        IdleRetracted,
        Moving,
        InternalServiceError,
        /// <summary>
        /// Faulted and Faulty are 13, not Fault (8).
        /// </summary>
        Faulted = InternalServiceError, // the module's fault state (StateOnFault) as its users name it
        /// <summary>
        /// Counting resumes after the alias: Open is 14, up to RETRACTED at 20. Inserting a member
        /// earlier shifts all of these.
        /// </summary>
        Open,
        /// <summary>
        /// OPENED (15) and Opened (10), and RETRACTED (20) and Retracted (5), differ only in case.
        /// Names must therefore be matched case-sensitively.
        /// </summary>
        OPENED,
        OpenedNoCarrier,
        OpenedWithCarrier,
        Closed,
        ClosedNoCarrier,
        RETRACTED,
        Opened = IdleEjected, // the ejected drawer as the drawer button handling names it
        Faulty = InternalServiceError // the faulted drawer as the drawer commands name it
    }
}
