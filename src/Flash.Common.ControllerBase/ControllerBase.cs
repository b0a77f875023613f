/*
 * Base for the web controllers. It wraps an action's result in a ServiceResponse: a response code
 * becomes a true/false payload, and each code other than Success is logged as a warning with the
 * request path.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Talbetra.Flash.Common.Logger;

namespace Flash.Common.ControllerBase
{
    public abstract class ControllerBase : Microsoft.AspNetCore.Mvc.ControllerBase
    {
        protected ControllerBase(ICSWLogger logger)
        {
            Logger = logger;
        }

        protected ICSWLogger Logger { get; }

        protected ServiceResponse<bool> Execute(Func<ServiceResponseCode> action)
        {
            return ToResponse(action());
        }

        /// <summary>
        /// The payload is always reported as Success. Exceptions thrown by the action are not
        /// caught and reach the caller unchanged.
        /// </summary>
        protected ServiceResponse<T> Execute<T>(Func<T> action)
        {
            return new ServiceResponse<T>(action());
        }

        protected async Task<ServiceResponse<bool>> ExecuteAsync(Func<Task<ServiceResponseCode>> action)
        {
            return ToResponse(await action());
        }

        private ServiceResponse<bool> ToResponse(ServiceResponseCode code)
        {
            if (code != ServiceResponseCode.Success)
            {
                // Request is null-checked, so the warning is still written when no request is
                // attached.
                Logger.LogWarn($"{Request?.Path} finished with {code}");
            }

            return new ServiceResponse<bool>(code, code == ServiceResponseCode.Success);
        }
    }
}
