namespace Flash.DataModel.Constants
{
    /// <summary>
    /// Reference Channel definitions. The Reference channel is defined as per the microplate that has been used
    /// </summary>
    public static class ReferenceChannels
    {
        // Control REF1 annotation
        public const string STANDARD = "REF1";

        // Control REF2 annotation for new microplate(2022)
        public const string NEW = "REF2";
    }
}
