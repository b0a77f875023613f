namespace Flash.DataModel.Norvolio.Enums.Permissions
{
    /// <summary>
    /// All supported permission policies
    /// </summary>
    public enum NorvoLioPermission
    {
        /// <summary>
        /// Allows display information in NorvoLio dialog
        /// </summary>
        CSW_USER_LOGIN = 1,

        /// <summary>
        /// Allows to schedule a plate
        /// </summary>
        CSW_PLATE_EXPERIMENTSCHEDULE = 2,

        /// <summary>
        /// Allows to create support package
        /// </summary>
        CSW_INSTRUMENT_CREATESUPPORTPACKAGE = 3,

        /// <summary>
        /// Allows to stop plates that belongs to other users
        /// </summary>
        CSW_PLATE_ALL_RUN = 4,

        /// <summary>
        /// Allows to add requestor code when user attempts to create a link a new FenteNex plate
        /// </summary>
        FENTENEX_PLATE_CREATE = 5,

        /// <summary>
        /// Allows to edit plates that belong to other users in FenteNex suite
        /// </summary>
        FENTENEX_PLATE_ALL_EDITDATA = 6,

        /// <summary>
        /// Allows to access plates that belong to other users in FenteNex suite
        /// </summary>
        FENTENEX_PLATE_ALL_READ = 7,

        /// <summary>
        /// Allows to display instrument services ("FenteNex only")
        /// </summary>
        CSW_INSTRUMENT_MAINTENANCE = 8,

        /// <summary>
        /// Allows to access Suite user interface from FenteNex Control Center
        /// </summary>
        CSW_INSTRUMENT_CHANGESUITEURL = 9,

        /// <summary>
        /// Allows to display instrument services required for service actions ("FenteNex only")
        /// </summary>
        CSW_INSTRUMENT_SERVICEMAINTENANCE = 10,

        /// <summary>
        /// Allows to stop plates of this user
        /// </summary>
        CSW_PLATE_OWNED_RUN = 11,

        /// <summary>
        /// Allows to edit plates that belong to this user in FenteNex suite
        /// </summary>
        FENTENEX_PLATE_OWNED_EDITDATA = 12,

        /// <summary>
        /// Allows to access plates that belong to this user in FenteNex suite
        /// </summary>
        FENTENEX_PLATE_OWNED_READ = 13,

        /// <summary>
        /// Allows running plates using a connected external lab automation solution
        /// </summary>
        FENTENEX_LAB_AUTOMATION_MANAGE = 14,

        /// <summary>
        /// Allows to set up instrument settings ("FenteNex only")
        /// </summary>
        CSW_INSTRUMENT_SETUP_UPDATE = 15,

        // Permissions the instrument's own endpoints and services check
        RunTask = 16,
        /// <summary>
        /// These are sequential numbers, not bit flags, so they cannot be combined with OR:
        /// SettingsAccess | ChangeSettings (17 | 18) gives 19, which is Maintenance. There is no
        /// member for 0, the default value.
        /// </summary>
        SettingsAccess = 17,
        ChangeSettings = 18,
        Maintenance = 19,
        ManageBarcodes = 20,
        Manageusers = 21,
        Schedule = 22,
        ViewScheduled = 23,
        /// <summary>
        /// Each Self and All pair are separate values. Nothing in this enum makes All include Self.
        /// </summary>
        QLAbortSelf = 24,
        QLAbortAll = 25,
        QLPauseSelf = 26,
        QLPauseAll = 27,
        QLResumeSelf = 28,
        QLResumeAll = 29,
        RW_CREATE_NEW_PLATE = 30,
        RW_EDIT_PLATE_INFO = 31,
        RW_LOAD_PLATE = 32,
        RW_PLATE_RELOAD = 33,
        RW_PLATE_UPLOAD = 34,
        R_LINK_SUITE_PLATE = 35,
        R_LINK_SPECIFIC_SUITE_PLATE_ONLY = 36,
        LibraryTubePartialUnloading = 37,
        /// <summary>
        /// Existing numbers keep their meaning only while they stay unchanged; a new permission
        /// takes the next number, 39.
        /// </summary>
        OverrideDrawerStatus = 38
    }
}
