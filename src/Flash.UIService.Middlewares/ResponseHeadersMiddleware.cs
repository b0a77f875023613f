/*
 * Adds CORS and no-cache headers to responses just before they are sent. Because the work is
 * registered with OnStarting, it runs after downstream code but before the headers are flushed.
 * Any header already set downstream is left unchanged.
 */
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Flash.UIService.Middlewares
{
    public class ResponseHeadersMiddleware
    {
        private readonly RequestDelegate _next;

        private readonly ICacheService _cacheService;

        /// <summary>
        /// Requests whose paths start with these prefixes are skipped, so they are not given the
        /// no-cache headers.
        /// </summary>
        private readonly string[] _staticFilesDirectoryPath = { "/static", "/_configs" };
        private readonly string _manifestFile = "manifest.json";

        public ResponseHeadersMiddleware(RequestDelegate next, ICacheService cacheService)
        {
            _next = next;
            _cacheService = cacheService;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            context.Response.OnStarting(() =>
            {
                AddResponseHeaders(context);
                return Task.CompletedTask;
            });

            await _next(context);
        }

        private void AddResponseHeaders(HttpContext context)
        {
            if (_staticFilesDirectoryPath.Any(x => context.Request.Path.Value.StartsWith(x, StringComparison.InvariantCulture)))
            {
                return;
            }

            if (context.Request.Path.Value.Contains(_manifestFile))
            {
                return;
            }

            Dictionary<string, string> responseHeader = new Dictionary<string, string>
            {
                { HeaderNames.AccessControlAllowOrigin, $"http://localhost:{_cacheService.GetApplicationSettingsConfigJson().ControlSoftwareSettings.WebServicePort}"},
                { HeaderNames.AccessControlAllowMethods, "POST,GET,DELETE,PUT,OPTIONS,PATCH"},
                { HeaderNames.AccessControlAllowHeaders, "Accept, Origin, Content-type, Authorization" },
                { HeaderNames.AccessControlAllowCredentials, "true" },
                { HeaderNames.CacheControl, "no-cache, no-store, must-revalidate" },
                { HeaderNames.Pragma, "no-cache" },
                { HeaderNames.Expires, "0" },
            };

            foreach (var keyValue in responseHeader)
            {
                // The ContainsKey check keeps any value that was already set. Add would otherwise
                // throw on a duplicate key.
                if (!context.Response.Headers.ContainsKey(keyValue.Key))
                {
                    context.Response.Headers.Add(keyValue.Key, new StringValues(keyValue.Value));
                }
            }
        }

    }
}
