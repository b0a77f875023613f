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

        BarcodeScanner = 5
    }
}
