namespace Flash.DataModel.Tasks
{
    /// <summary>
    /// Simply, this state is reserved for plate transport only.
    /// Define whether the plate are going like :
    /// a. Retrieving from drawer to H1 -> 224
    /// b: Storing from H1 to drawer -> 136
    /// c: OnPosition : waiting for the command
    /// </summary>
    public enum PlateTransportState
    {
        /// <summary>
        /// Values run from 0, so OnPosition is the default of an unset field.
        /// </summary>
        OnPosition,

        Retrieving,

        Storing,

        PlateInTargetModule
    }
}
