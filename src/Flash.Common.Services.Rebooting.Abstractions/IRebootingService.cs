namespace Flash.Common.Services.Rebooting.Abstractions
{
    /// <summary>
    /// Restarts the instrument's service; it has no other member.
    /// </summary>
    public interface IRebootingService
    {
        /// <summary>
        /// Restarts the instrument's service.
        /// </summary>
        void RestartSoftware();
    }
}
