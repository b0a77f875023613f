namespace Flash.DataModel.Microplate
{
    /// <summary>
    /// A corner of the plate's well grid; the calibration points of the plate are taken at its corner wells.
    /// </summary>
    public enum WellCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }
}
