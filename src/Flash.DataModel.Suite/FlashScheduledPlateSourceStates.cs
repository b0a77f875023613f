namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Origin of the uuid
    /// </summary>
    public enum FlashUuidSourceType
    {
        /// <summary>
        /// Written by name through StringEnumConverter, so member names are part of the JSON.
        /// </summary>
        SUITE,

        INSTRUMENT,

        ROBOT,

        FileSource
    }
}
