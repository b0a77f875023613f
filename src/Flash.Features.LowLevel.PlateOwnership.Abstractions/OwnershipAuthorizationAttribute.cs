using System;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Suite;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.LowLevel.PlateOwnership.Abstractions
{
    /// <summary>
    /// The action's plate (the argument marked with <see cref="OwnershipSourceAttribute"/>) may be acted on only
    /// as <see cref="IPlatePermissionInfoService"/> decides for <see cref="Permission"/>; otherwise the request is forbidden.
    /// A plate that is not loaded is left to the action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OwnershipAuthorizationAttribute : Attribute, IAsyncActionFilter
    {
        public NorvoLioPermission Permission { get; set; }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var source = (context.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo.GetParameters()
                .FirstOrDefault(p => p.IsDefined(typeof(OwnershipSourceAttribute), false));

            if (source != null && context.ActionArguments.TryGetValue(source.Name, out var argument) &&
                argument is FlashPlateInfo plate)
            {
                var service = context.HttpContext.RequestServices.GetRequiredService<IPlatePermissionInfoService>();
                if (service.UserHasPermissionToPlate(plate, Permission) is UnauthorizedResult)
                {
                    context.Result = new ForbidResult();
                    return;
                }
            }

            await next();
        }
    }

    /// <summary>
    /// Marks the action argument that names the plate <see cref="OwnershipAuthorizationAttribute"/> checks.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class OwnershipSourceAttribute : Attribute
    {
    }
}
