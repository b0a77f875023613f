using System.Collections.Generic;
using System.Security.Claims;

namespace Flash.Common.Services.LoggedUser.Abstractions
{
    /// <summary>
    /// The user of the request being served, as its token names them.
    /// </summary>
    public interface ILoggedUserService
    {
        string UserName { get; }

        string UserId { get; }

        bool IsLoggedToCsw { get; }

        IEnumerable<string> UserPermissions { get; }

        bool HasPermission(string permission);

        void SetUser(ClaimsIdentity identity);
    }
}
