namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Whether the drawer's sealing sensor found a top seal on the plate.
    /// </summary>
    public enum TopSealState
    {
        TopSealOff,
        TopSealOn
    }
}
