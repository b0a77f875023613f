namespace Flash.DataModel.Profile
{
    /// <summary>
    ///  This enum can ensure the reliability of thermal control.
    /// </summary>
    public enum OverUnderShootEnum
    {
        /// <summary>
        /// When the measured value is greater than the set value, the heating transmission system stops supporting
        /// </summary>
        Overshoot,

        /// <summary>
        /// When the measured value is lower than the set value, the heating transmission system stops supporting
        /// </summary>
        Undershoot,

        /// <summary>
        /// Include temperature waiting for heating transmission to stop
        /// </summary>
        None,

        /// <summary>
        /// Over, Under and NoOverUnderShoot are aliases with the same values as Overshoot,
        /// Undershoot and None, so they compare equal and add no new states.
        /// </summary>
        Over = Overshoot,

        Under = Undershoot,

        NoOverUnderShoot = None
    }
}
