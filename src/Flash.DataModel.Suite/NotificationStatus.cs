namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Notification status
    /// Codes for the reporting of plate status in the Gen II protocol
    /// </summary>
    public enum NotificationStatus
    {
        /// <summary>
        /// Plate loaded in TalriTro SP
        /// </summary>
        LOADED,

        /// <summary>
        /// Run started
        /// </summary>
        RUN_STARTED,

        /// <summary>
        /// Run stopped
        /// </summary>
        RUN_STOPPED,

        /// <summary>
        /// Run failed
        /// </summary>
        RUN_FAILED,

        /// <summary>
        /// Priming started
        /// </summary>
        PRIMING_STARTED,

        /// <summary>
        /// Priming completed
        /// </summary>
        PRIMING_COMPLETED,

        /// <summary>
        /// Cycling started
        /// </summary>
        CYCLING_STARTED,

        /// <summary>
        /// Cycling compoeted
        /// </summary>
        CYCLING_COMPLETED,

        /// <summary>
        /// Imaging started
        /// </summary>
        IMAGING_STARTED,

        /// <summary>
        /// Imaging completed
        /// </summary>
        IMAGING_COMPLETED,

        /// <summary>
        /// Run completed
        /// </summary>
        RUN_COMPLETED,

        /// <summary>
        /// Plate removed from instrument
        /// </summary>
        REMOVED_FROM_INSTRUMENT,

        /// <summary>
        /// Start of image
        /// </summary>
        IMAGE_TRANSFER_STARTED,

        /// <summary>
        /// End of image
        /// </summary>
        IMAGE_TRANSFER_COMPLETED,

        /// <summary>
        /// Values run on from 0 in declaration order, so inserting a member shifts every later
        /// number; Added below reuses INITIALIZING's value.
        /// </summary>
        INITIALIZING,
        REMOVED,
        CANCELED,
        FLUORESCENCE_ACQUISITION_FAILED,
        IMAGE_X_Y_MOTION_FAIL,
        TCB_MOTION_FAIL,
        /// <summary>
        /// Removed is a separate value from REMOVED; enum names are case-sensitive, so the two are
        /// not interchangeable.
        /// </summary>
        Removed,
        Active,
        Inactive,
        Failure,
        Success,
        /// <summary>
        /// CycleStarted through ImageTransferCompleted are separate values from CYCLING_STARTED and
        /// the other upper-case members.
        /// </summary>
        CycleStarted,
        CycleCompleted,
        PrimeAndRollStarted,
        PrimeAndRollCompleted,
        ImagingStarted,
        ImagingCompleted,
        ImagesTransferStarted,
        /// <summary>
        /// ImagesTransferCompleted and ImageTransferCompleted differ by one letter and are distinct
        /// values.
        /// </summary>
        ImagesTransferCompleted,
        ImageTransferCompleted,
        ProtocolCompleted,

        // A plate loaded, as the repository bridge names it; the plate storage reads INITIALIZING (both give "Added").
        Added = INITIALIZING
    }
}
