namespace Flash.DataModel.Modules
{
    /// <summary>
    /// Type of the instrument module
    /// </summary>
    public enum ModuleType
    {
        PrimerRoller = 0,

        Thermocycler = 1,

        Imager = 2,

        Hand = 3,

        Drawer = 4,

        BarcodeScanner = 5,

        // Other names of the same module types.
        Cycler = Thermocycler,
        ThermoCycler = Thermocycler,
        TC = Thermocycler,
        IMAGER = Imager,
        HandModule = Hand,
        PrimerRollerModule = PrimerRoller,
        ThermoCyclerModule = Thermocycler,
        ImagerModule = Imager,
        DrawerModule = Drawer,
        BarcodeScannerModule = BarcodeScanner,

        // Where a plate is while the hand carries it.
        ProcessModule = Hand,
        Transition = Hand,

        RailLeft = 6,
        LocatorVision = 7,
        Vspin = 8
    }
}
