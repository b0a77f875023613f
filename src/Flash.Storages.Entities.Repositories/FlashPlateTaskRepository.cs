namespace Flash.Storages.Entities.Repositories
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Flash.DataModel.Database.Enums;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;
    using Microsoft.EntityFrameworkCore;

    public class FlashPlateTaskRepository : IFlashPlateTaskRepository
    {
        private readonly FlashDbContext _dbContext;

        public FlashPlateTaskRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <returns>The number of rows written.</returns>
        public async Task<int> Create(FlashPlateTask flashPlateTask)
        {
            await _dbContext.FlashPlateTasks.AddAsync(flashPlateTask);
            return await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// The tasks of the plate not yet done (new or running), in run step order.
        /// </summary>
        public Task<List<FlashPlateTask>> GetNextTasksList(int flashPlateId)
        {
            return _dbContext.FlashPlateTasks
                .Where(x => x.FlashPlateId == flashPlateId
                            && (x.PlateTaskStatus == PlateTaskStatusEnum.NEW || x.PlateTaskStatus == PlateTaskStatusEnum.RUNNING))
                .OrderBy(x => x.RunStepId)
                .ToListAsync();
        }

        /// <summary>
        /// Writes only the status of the task named by <paramref name="flashPlateTask"/>'s key.
        /// </summary>
        /// <returns>The number of rows written.</returns>
        public async Task<int> Update(FlashPlateTask flashPlateTask)
        {
            FlashPlateTask task = await _dbContext.FlashPlateTasks.FindAsync(flashPlateTask.FlashPlateId, flashPlateTask.RunStepId);
            if (task == null)
            {
                return 0;
            }

            task.PlateTaskStatus = flashPlateTask.PlateTaskStatus;
            return await _dbContext.SaveChangesAsync();
        }
    }
}
