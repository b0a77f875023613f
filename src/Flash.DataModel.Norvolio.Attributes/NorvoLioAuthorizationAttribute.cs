/*
 * Lets controllers and actions demand NorvoLio permissions. The attribute gives ASP.NET Core one
 * requirement holding its listed permissions. The handler passes that requirement when the user's
 * first authenticated identity holds any listed permission by its enum name, or holds an
 * authenticated identity at all when none are listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Flash.Common.Services.LoggedUser;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Microsoft.AspNetCore.Authorization;

namespace Flash.DataModel.Norvolio.Attributes
{
    /// <summary>
    /// The caller must carry a valid token (NorvoLio's or a local one) and, when permissions are named,
    /// at least one of them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class NorvoLioAuthorizationAttribute : AuthorizeAttribute, IAuthorizationRequirementData
    {
        public NorvoLioAuthorizationAttribute(params NorvoLioPermission[] permissions)
        {
            Permissions = permissions;
        }

        public NorvoLioPermission[] Permissions { get; }

        public IEnumerable<IAuthorizationRequirement> GetRequirements()
        {
            // Each stacked attribute adds its own requirement and every requirement must pass, so
            // stacked attributes combine as AND while the permissions inside one attribute combine
            // as OR.
            yield return new NorvoLioPermissionRequirement(Permissions);
        }
    }

    public class NorvoLioPermissionRequirement : IAuthorizationRequirement
    {
        public NorvoLioPermissionRequirement(IReadOnlyCollection<NorvoLioPermission> permissions)
        {
            Permissions = permissions;
        }

        public IReadOnlyCollection<NorvoLioPermission> Permissions { get; }
    }

    public class NorvoLioPermissionHandler : AuthorizationHandler<NorvoLioPermissionRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, NorvoLioPermissionRequirement requirement)
        {
            var identity = context.User?.Identities.FirstOrDefault(i => i.IsAuthenticated);
            var userPermissions = LoggedUserService.GetPermissions(identity);

            // Permissions are compared by enum name, so a listed member passes when the user's
            // permissions contain exactly that name. Not calling Succeed leaves the requirement
            // unmet without forcing failure.
            if (identity != null && (requirement.Permissions.Count == 0 ||
                                     requirement.Permissions.Any(p => userPermissions.Contains(Enum.GetName(p)))))
            {
                context.Succeed(requirement);
            }

            return Task.CompletedTask;
        }
    }
}
