namespace Flash.Driver.TwoStateArm
{
    /// <summary>
    ///     Target of a two-state move in a sequence.
    /// </summary>
    public enum TwoStatePosition
    {
        Left,
        Center,
        Right,
        Retracted,
        Safe,
        Sealed
    }
}
