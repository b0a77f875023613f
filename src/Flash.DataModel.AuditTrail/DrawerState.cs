using System.ComponentModel;

namespace Flash.DataModel.AuditTrail
{
    /// <summary>
    /// State of the drawer AKA FFD
    /// </summary>
    public enum DrawerState
    {
        /// <summary>
        /// Default value.
        /// </summary>
        Other,

        /// <summary>
        /// Closing: drawer retraction.
        /// </summary>
        [Description("retracted")]
        Close,

        /// <summary>
        /// Opening: drawer ejection.
        /// </summary>
        [Description("ejected")]
        Open,

        /// <summary>
        /// Has no Description, and is distinct from Other, the default value.
        /// </summary>
        NA
    }
}
