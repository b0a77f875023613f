namespace Flash.Features.Business.DataBackup.Abstractions
{
    /// <summary>
    /// The backup of the instrument's database.
    /// </summary>
    public interface IBackupService
    {
        /// <summary>
        /// Restores the database from its backup when one is there (done once at start).
        /// </summary>
        void Restore();
    }
}
