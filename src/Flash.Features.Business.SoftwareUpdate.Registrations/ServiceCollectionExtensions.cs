using System.Diagnostics.CodeAnalysis;
using Flash.Configuration;
using Flash.Features.Business.SoftwareUpdate.Abstractions;
using Flash.Features.Business.SoftwareUpdate.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.Business.SoftwareUpdate.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The update service is one instance: it keeps the found package and the preparation's state between requests.
    /// </summary>
    public static void AddSoftwareUpdate(this IServiceCollection services)
    {
        services.AddSingleton(typeof(IJsonDeserializer<>), typeof(JsonDeserializer<>));
        services.AddSingleton<IUpdateService, UpdateService>();
    }
}
