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
        RemovableDiskSettings,
        ThermocycleCalibrationSettings,
        CyclerCartridgeLabware,

        // hand teaching settings per target, "HandTeaching{PlatePosition.GetTargetName()}"
        HandTeachingDrawer1Slot1,
        HandTeachingDrawer1Slot2,
        HandTeachingDrawer1Slot3,
        HandTeachingDrawer1Slot4,
        HandTeachingDrawer2Slot1,
        HandTeachingDrawer2Slot2,
        HandTeachingDrawer2Slot3,
        HandTeachingDrawer2Slot4,
        HandTeachingPrimerRoller,
        HandTeachingCycler1,
        HandTeachingCycler2,

        // the hand sequences a hand calibration writes, per target module type: "HandSequenceTemplate{ModuleType}"
        HandSequenceTemplatePrimerRoller,
        HandSequenceTemplateThermocycler,
        HandSequenceTemplateImager,
        HandSequenceTemplateDrawer,
        HandSequenceTemplateBarcodeScanner,

        // the calibration plate's dimensions per target module type: "PlateReference{ModuleType}"
        PlateReferencePrimerRoller,
        PlateReferenceThermocycler,
        PlateReferenceDrawer
    }
}
