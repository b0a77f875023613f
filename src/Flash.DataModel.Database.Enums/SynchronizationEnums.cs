/*
 * Codes for synchronization work, each block under its BaseEnum base: activities from 5001, audit
 * event kinds from 1, and queue statuses from 5101. Each Description holds the text label of a
 * member, and the upper-case labels of the audit kinds are event codes. Alias names point at
 * existing activity values, so several names map to one stored number. Members added after the
 * first named ones carry no Description.
 */
using System.ComponentModel;

namespace Flash.DataModel.Database.Enums
{
    #region SynchronizationActivityEnum

    public enum SynchronizationActivityEnum
    {
        [Description("Notification")]
        Notification = 5001,

        [Description("PostPlate")]
        PostPlate = 5002,

        [Description("UploadImage")]
        UploadImage = 5004,

        [Description("LockPlate")]
        LockPlate = 5005,

        [Description("UnlockPlate")]
        UnlockPlate = 5006,

        [Description("RegisterInstrument")]
        RegisterInstrument = 5007,

        /// <summary>
        /// The Description reads ScheduleSupportPackageUpload while the member is
        /// ScheduledSupportPackageUpload, so a lookup by description and a lookup by name give
        /// different strings.
        /// </summary>
        [Description("ScheduleSupportPackageUpload")]
        ScheduledSupportPackageUpload = 5008,

        [Description("AuditTrail")]
        AuditTrail = 5009,

        [Description("LabwareFiles")]
        LabwareFiles = 5010,

        // The same activities as named by the parts that queue or process them.
        NOTIFICATION = Notification,
        /// <summary>
        /// Each alias has its target's number; for example, UploadMicroscopyImage and
        /// CreateImageToUpload both equal UploadImage, 5004.
        /// </summary>
        PlateNotifications = Notification,
        PublishPlateToUpload = PostPlate,
        CreateImageToUpload = UploadImage,
        UploadMicroscopyImage = UploadImage,
        LockPlateToUpload = LockPlate,
        UnlockPlateToUpload = UnlockPlate,
        UNLOCK_PLATE_EXPERIMENT = UnlockPlate,
        RegisterToSuite = RegisterInstrument,
        ScheduledCreateSupportPackage = ScheduledSupportPackageUpload,
        SupportPackageUpload = ScheduledSupportPackageUpload,
        CreateAuditTrail = AuditTrail,
        SyncLabwareFilesFromTC = LabwareFiles,
        GetLabwareFiles = LabwareFiles,

        /// <summary>
        /// Numbering goes on after the aliases with explicit values; 5003 is not used anywhere in
        /// this enum.
        /// </summary>
        TemperatureTelemetryUpdate = 5011,

        LockedRequestPending = 5012,

        LockedExpendedRequestPending = 5013
    }

    #endregion SynchronizationActivityEnum

    #region SynchronizationAuditEnum

    public enum SynchronizationAuditEnum
    {
        /// <summary>
        /// Numbered 1 to 16, not under the 6000 base; ReadTelemetryStart, 16, has no Description.
        /// </summary>
        [Description("INSTRUMENT_CALIBRATION")]
        Calibration = 1,

        [Description("INSTRUMENT_PLATE_SCHEDULE")]
        PlateScheduleUpdate = 2,

        [Description("INSTRUMENT_EXPERIMENT_RUN")]
        ExperimentRun = 3,

        [Description("INSTRUMENT_EXPERIMENT_CANCELED")]
        ExperimentCanceled = 4,

        [Description("INSTRUMENT_SUPPORT_PACKAGE_UPDATE")]
        SupportPackageCreated = 5,

        [Description("INSTRUMENT_UPDATE_STARTED")]
        UpdateStarted = 6,

        [Description("DRAWER_BTN_PRESSED")]
        Drawer = 7,

        [Description("INSTRUMENT_ERROR_CLEARING")]
        ErrorClearing = 8,

        [Description("USER_LOGON_SUCCESS")]
        UserLogInSuccess = 9,

        [Description("USER_LOGON_FAILURE")]
        UserLogInFailure = 10,

        [Description("USER_LOGOFF")]
        UserLogOut = 11,

        [Description("USER_AUTO_LOGOFF")]
        AutoLogOut = 12,

        [Description("THERMOCYCLER_USED")]
        ThermocyclerUsed = 13,

        [Description("INSTRUMENT_AUTO_LOGOFF_SETTINGS_CHANGED")]
        SetAutoLogOff = 14,

        [Description("INSTRUMENT_ERROR")]
        InstrumentError = 15,

        ReadTelemetryStart = 16
    }

    #endregion SynchronizationAuditEnum

    #region SynchronizationStatusEnum

    public enum SynchronizationStatusEnum
    {
        [Description("Queued")]
        Queued = 5101,

        [Description("Processed")]
        Processed = 5102,

        [Description("Purged")]
        Purged = 5103,

        [Description("Canceled")]
        Canceled = 5104,

        /// <summary>
        /// From here on the statuses have no Description and continue one by one from 5105 to 5112.
        /// </summary>
        CREATED = 5105,
        Ready = 5106,
        WaitingForProcess = 5107,
        Obsolete = 5108,
        Success = 5109,
        Failure = 5110,
        Suite_InProgress = 5111,
        Suite_ErrorUnknownTaskType = 5112
    }

    #endregion SynchronizationStatusEnum
}
