/*
 * Returns the built-in users as read from the config cache under the HardcodedUsers key, or just
 * their user names for the UI.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.DataModel.Norvolio.Dtos;
using Flash.Features.LowLevel.HardcodedUsers.Abstractions;
using Flash.Storages.Cache.Abstractions;

namespace Flash.Features.LowLevel.HardcodedUsers.Core
{
    /// <summary>
    /// The built-in users are shipped as data: Config/HardcodedUsers.json.
    /// </summary>
    public class HardcodedUsersProvider : IHardcodedUsersProvider
    {
        private readonly ICacheService _cacheService;

        public HardcodedUsersProvider(ICacheService cacheService)
        {
            _cacheService = cacheService;
        }

        public IReadOnlyList<MigrationUser> GetHardCodedUsers()
        {
            // Each call asks the cache again; nothing is kept in this class.
            return _cacheService.GetConfigCacheItem<List<MigrationUser>>(ConfigCacheKey.HardcodedUsers);
        }

        public Flash.DataModel.Service.HardcodedUserInfo GetHardcodedUserInfo()
        {
            // The names keep the order of the cached list, and duplicates are not removed.
            return new Flash.DataModel.Service.HardcodedUserInfo { UserNames = GetHardCodedUsers().Select(user => user.UserName).ToList() };
        }
    }
}
