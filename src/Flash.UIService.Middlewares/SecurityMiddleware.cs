/*
 * Passes the current request's claims identity to the logged-user service before the rest of the
 * pipeline runs. A request whose identity is not a ClaimsIdentity leaves the service's user
 * unchanged.
 */
using Flash.Common.Services.LoggedUser.Abstractions;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Flash.UIService.Middlewares
{
    public class SecurityMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly ILoggedUserService _loggedUserService;

        public SecurityMiddleware(RequestDelegate next, ILoggedUserService loggedUserService)
        {
            _next = next;
            _loggedUserService = loggedUserService;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context?.User?.Identity is ClaimsIdentity claimsIdentity)
            {
                _loggedUserService.SetUser(claimsIdentity);
            }

            await _next(context);
        }
    }
}
