/*
 * Saves flash plate rows and looks up their Ids through the EF Core context. Creating a plate adds
 * it, saves it, and returns the key the database generated. Both lookups read without tracking and
 * return the highest matching Id, or null when no row matches.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using DataModel.Suite;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Microsoft.EntityFrameworkCore;

    public class FlashPlateRepository : IFlashPlateRepository
    {
        private readonly FlashDbContext _dbContext;

        public FlashPlateRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<int> CreateFlashPlate(FlashPlate flashPlate)
        {
            if (flashPlate == null)
            {
                throw new ArgumentException("Flash plate validation failed. Flash plate data is empty");
            }

            var flashPlateEntity = await _dbContext.FlashPlates.AddAsync(flashPlate);

            // The count covers every pending change in the shared context, not only this plate.
            // Any result other than exactly one written entry throws.
            int writtenEntriesCount = await _dbContext.SaveChangesAsync();
            if (!(writtenEntriesCount == 1))
            {
                throw new InvalidOperationException($"Flash plate wasn't saved to DB, " +
                                $"{flashPlate.PlateUuid}, " +
                                $"{flashPlate.PlateBarcode}");
            }

            return flashPlateEntity.Entity.Id;
        }

        public async Task<int?> GetFlashPlateId(string plateUuid)
        {
            // If the same UUID appears on several rows, descending Id order picks the newest. The
            // cast to int? makes an empty result null instead of 0.
            return await _dbContext.FlashPlates
                .Where(x => x.PlateUuid == plateUuid)
                .OrderByDescending(x => x.Id)
                .AsNoTracking()
                .Select(x => x.Id)
                .Cast<int?>()
                .FirstOrDefaultAsync();
        }

        public async Task<int?> GetLoadedFlashPlateId(string plateUuid, string plateBarcode)
        {
            // A plate qualifies only if UUID and barcode both match and one of its synchronization
            // tasks has a notification meeting either status condition. GroupBy collapses
            // duplicate Ids before the highest one is taken.
            return await _dbContext.FlashPlates
                .Where(x =>
                    x.PlateUuid == plateUuid && x.PlateBarcode == plateBarcode &&
                    (x.SynchronizationTasks.Any(st =>
                        st.FlashPlateId == x.Id &&
                        st.Notification.Status == NotificationStatus.INITIALIZING.ToString()) ||
                    x.SynchronizationTasks.Any(st =>
                        st.FlashPlateId == null &&
                        st.Notification.Status == NotificationStatus.REMOVED.ToString())))
                .GroupBy(x => x.Id)
                .OrderByDescending(grouping => grouping.Key)
                .AsNoTracking()
                .Select(grouping => grouping.Key)
                .Cast<int?>()
                .FirstOrDefaultAsync();
        }
    }
}
