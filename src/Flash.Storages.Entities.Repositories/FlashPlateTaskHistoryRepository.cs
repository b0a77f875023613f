/*
 * Adds plate task history rows to the database through the shared context and saves at once.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System.Threading.Tasks;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;

    public class FlashPlateTaskHistoryRepository : IFlashPlateTaskHistoryRepository
    {
        private readonly FlashDbContext _dbContext;

        public FlashPlateTaskHistoryRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <returns>The number of rows written.</returns>
        public async Task<int> Create(FlashPlateTaskHistory flashPlateTaskHistory)
        {
            await _dbContext.FlashPlateTaskHistories.AddAsync(flashPlateTaskHistory);
            // SaveChangesAsync writes every pending change in this context, so the count includes
            // changes that other code left tracked.
            return await _dbContext.SaveChangesAsync();
        }
    }
}
