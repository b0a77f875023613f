/*
 * Stores a new notification row through the injected database context and hands back the key the
 * database gave it.
 */
namespace Flash.Storages.Entities.Repositories
{
    using System.Threading.Tasks;
    using Flash.Storages.Entities.Models;
    using Flash.Storages.Entities.Repositories.Interfaces;

    public class NotificationRepository : INotificationRepository
    {
        private readonly FlashDbContext _dbContext;

        public NotificationRepository(FlashDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <returns>The id of the new notification.</returns>
        public async Task<int> Create(Notification notification)
        {
            // Saving right after the add is what fills notification.Id, so the returned id is
            // valid only once SaveChangesAsync has finished.
            await _dbContext.Notifications.AddAsync(notification);
            await _dbContext.SaveChangesAsync();
            return notification.Id;
        }
    }
}
