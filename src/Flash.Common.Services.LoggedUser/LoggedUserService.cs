/*
 * Stores the request's ClaimsIdentity in an AsyncLocal, so each asynchronous flow sees the
 * identity set within it. It answers user name, id and permissions from that identity's claims. A
 * missing or unauthenticated identity gives null name and id and no permissions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using Flash.Common.Services.LoggedUser.Abstractions;

namespace Flash.Common.Services.LoggedUser
{
    /// <summary>
    /// Keeps the identity SecurityMiddleware sets for the rest of that request's flow; the permissions
    /// are the role claims of the token.
    /// </summary>
    public class LoggedUserService : ILoggedUserService
    {
        /// <summary>
        /// Each lookup tries these claim types in order and takes the first one present. A token
        /// carrying both name and user_name yields user_name.
        /// </summary>
        private static readonly string[] NameClaimTypes = { "user_name", "name", ClaimTypes.Name };
        private static readonly string[] IdClaimTypes = { "user_id", "sub", ClaimTypes.NameIdentifier };
        private static readonly string[] PermissionClaimTypes = { "role", ClaimTypes.Role };

        private readonly AsyncLocal<ClaimsIdentity> _identity = new AsyncLocal<ClaimsIdentity>();

        public string UserName => FindFirst(NameClaimTypes);

        public string UserId => FindFirst(IdClaimTypes);

        public bool IsLoggedToCsw => _identity.Value?.IsAuthenticated == true;

        public IEnumerable<string> UserPermissions => GetPermissions(_identity.Value);

        public bool HasPermission(string permission)
        {
            return UserPermissions.Contains(permission);
        }

        public void SetUser(ClaimsIdentity identity)
        {
            // The value flows to code that runs later in the same flow, including flows started
            // from it. An awaiting caller does not see it after an async method that set it
            // returns.
            _identity.Value = identity;
        }

        public static IEnumerable<string> GetPermissions(ClaimsIdentity identity)
        {
            if (identity?.IsAuthenticated != true)
            {
                return Enumerable.Empty<string>();
            }

            // Permissions are deduplicated and turned into a list. HasPermission then compares
            // them by exact, case-sensitive string match.
            return identity.Claims.Where(c => PermissionClaimTypes.Contains(c.Type)).Select(c => c.Value).Distinct().ToList();
        }

        private string FindFirst(string[] claimTypes)
        {
            var identity = _identity.Value;
            if (identity?.IsAuthenticated != true)
            {
                return null;
            }

            return claimTypes.Select(type => identity.FindFirst(type)?.Value).FirstOrDefault(value => value != null);
        }
    }
}
