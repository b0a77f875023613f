/*
 * Serves files from a folder under the content root at the given request path, creating the folder
 * first so the file providers have a directory to use. Default files are registered before static
 * files, so a request for the bare path is rewritten to a default file, which UseStaticFiles then
 * serves. Every served file gets a one-year public cache header.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using System.IO;

namespace Flash.UIService
{
    public static class StaticFilesConfigurator
    {
        public static void UseStaticDirectory(this IApplicationBuilder app, IWebHostEnvironment env, string directoryName, string requestPath)
        {
            string directoryFullPath = Path.Combine(env.ContentRootPath, directoryName);
            Directory.CreateDirectory(directoryFullPath);

            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = new PhysicalFileProvider(directoryFullPath),
                RequestPath = requestPath
            });

            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(directoryFullPath),
                RequestPath = requestPath,
                OnPrepareResponse = context =>
                {
                    // Enable static file cache for better performance.
                    context.Context.Response.Headers[HeaderNames.CacheControl] = @"public,max-age=31536000";
                }
            });
        }
    }
}
