using System.ComponentModel;

namespace Flash.DataModel.AuditTrail
{
    /// <summary>
    /// The result of the login and logout attempt
    /// </summary>
    public enum LoginResult
    {
        /// <summary>
        /// The access is granted and login successful
        /// </summary>
        [Description("ACCESS_GRANTED")]
        SUCCESS,

        /// <summary>
        /// Invalid Credentials
        /// </summary>
        [Description("INVALID_CREDENTIALS")]
        INVALID_CREDENTIALS,

        /// <summary>
        /// Account temporarily locked or blocked
        /// </summary>
        [Description("ACCOUNT_TEMPORARILY_BLOCKED")]
        ACCOUNT_LOCKED,

        /// <summary>
        /// Account deactivated
        /// </summary>
        [Description("ACCOUNT_DEACTIVATED")]
        ACCOUNT_DEACTIVATED,

        /// <summary>
        /// Insufficient permission
        /// </summary>
        [Description("INSUFFICIENT_PERMISSIONS")]
        INSUFFICIENT_PERMISSIONS,

        /// <summary>
        /// Password expired
        /// </summary>
        [Description("PASSWORD_EXPIRED")]
        PASSWORD_EXPIRED,

        /// <summary>
        /// Could not reach Master PC
        /// </summary>
        [Description("MASTER_GONE")]
        MASTER_GONE,
    }
}
