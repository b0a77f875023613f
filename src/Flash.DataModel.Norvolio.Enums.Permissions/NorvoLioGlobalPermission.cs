namespace Flash.DataModel.Norvolio.Enums.Permissions
{
    /// <summary>
    /// All supported global permissions for the NorvoLio System.
    /// </summary>
    public enum NorvoLioGlobalPermission
    {
        /// <summary>
        /// Gets or sets a value determining if the password expiration is prevented
        /// </summary>
        GLOBAL_PREVENT_USER_PASSWORD_EXPIRATION,

        /// <summary>
        /// Gets or sets a value determining if the lock out of a user is prevented
        /// </summary>
        GLOBAL_PREVENT_USER_LOCK_OUT
    }
}
