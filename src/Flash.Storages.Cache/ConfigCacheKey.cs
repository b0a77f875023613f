namespace Flash.Storages.Cache.Abstractions
{
    /// <summary>
    /// One settings file each; the names that stand for the same file share its value.
    /// </summary>
    public enum ConfigCacheKey
    {
        ApplicationSettings,
        SoftwareSuiteSettings = ApplicationSettings,
        InstrumentSettings,
        SuiteConnectionSettings,
        Settings = SuiteConnectionSettings,
        SuiteSetting = SuiteConnectionSettings,
        HandModuleSettings,
        Hand = HandModuleSettings,
        ImagerModuleSettings,
        Imager = ImagerModuleSettings,
        PrimerRollerModuleSettings,
        PrimerRoller = PrimerRollerModuleSettings,
        BarcodeScanner,
        CalibrationPlateTypes,
        Calibration = CalibrationPlateTypes,
        HandTeachingOffset,
        PlatesRun,
        DrawerSlotsStatus1,
        DrawerSlotsStatus2,
        DrawerModuleSettings1,
        DrawerModuleSettings2,
        TCModuleSettings1,
        TCModuleSettings2,
        NorvoLioSettings,
        HardcodedUsers,
        IluminatorConfig,
        OverUndershootSettings,
        SystemSettings,
        ImagingSettings,
        RollerExchangeSettings,
        SystemFeature,
        SupportPackageSettings,
        RemovableDiskSettings
    }
}
