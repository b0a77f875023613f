namespace Flash.DataModel.Modules
{
    /// <summary>
    /// Type of the instrument module
    /// </summary>
    public enum ModuleType
    {
        // Each other name of a module type stands right after it: with the values in ascending order,
        // ToString (the module's Name, the sequence cache keys) gives the first name.
        PrimerRoller = 0,
        PrimerRollerModule = PrimerRoller,

        Thermocycler = 1,
        Cycler = Thermocycler,
        ThermoCycler = Thermocycler,
        TC = Thermocycler,
        ThermoCyclerModule = Thermocycler,

        Imager = 2,
        IMAGER = Imager,
        ImagerModule = Imager,

        Hand = 3,
        HandModule = Hand,
        // Where a plate is while the hand carries it.
        ProcessModule = Hand,
        /// <summary>
        /// ProcessModule and Transition are both 3, the same as Hand, so a switch cannot list them
        /// alongside Hand.
        /// </summary>
        Transition = Hand,

        Drawer = 4,
        DrawerModule = Drawer,

        BarcodeScanner = 5,
        BarcodeScannerModule = BarcodeScanner,

        /// <summary>
        /// From here on the values are written out and have no aliases.
        /// </summary>
        RailLeft = 6,
        LocatorVision = 7,
        Vspin = 8
    }
}
