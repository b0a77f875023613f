using System.ComponentModel;

namespace Flash.DataModel.AuditTrail
{
    /// <summary>
    /// The source catalyst for entering a state.
    /// </summary>
    public enum DrawerButtonSourceAction
    {
        /// <summary>
        /// Triggered from button push.
        /// </summary>
        [Description("hardware")]
        Hardware,

        /// <summary>
        /// Triggered from user select.
        /// </summary>
        [Description("software")]
        Software,

        /// <summary>
        /// Unlike Hardware and Software, Ui and NA carry no Description attribute.
        /// </summary>
        Ui,

        NA
    };
}
