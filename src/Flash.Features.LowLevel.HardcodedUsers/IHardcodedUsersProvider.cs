using System.Collections.Generic;
using Flash.DataModel.Norvolio.Dtos;

namespace Flash.Features.LowLevel.HardcodedUsers.Abstractions
{
    /// <summary>
    /// The instrument's built-in users, who can log in locally when NorvoLio is not there.
    /// </summary>
    public interface IHardcodedUsersProvider
    {
        IReadOnlyList<MigrationUser> GetHardCodedUsers();

        /// <summary>
        /// The built-in users for the UI: their names only.
        /// </summary>
        Flash.DataModel.Service.HardcodedUserInfo GetHardcodedUserInfo();
    }
}
