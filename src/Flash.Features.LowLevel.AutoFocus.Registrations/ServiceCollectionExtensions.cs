/*
 * Registers the autofocus services with a dependency injection container and picks the focus
 * scoring implementation by operating system. Everything is a singleton except image saving, which
 * is transient.
 */
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Features.LowLevel.AutoFocus.Core;
using Flash.Features.LowLevel.AutoFocus.Core.Computers;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Flash.Features.LowLevel.AutoFocus.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    public static void AddAutoFocus(this IServiceCollection services)
    {
        services.AddSingleton<AutoFocusParameters>();
        // The OS is checked once, when this method runs, so only one IFocusScoring implementation
        // is ever registered.
        var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        if (isLinux)
        {
            services.AddSingleton<IFocusScoring, JpegImageSizeFocusScoring>();
        }
        else
        {
            services.AddSingleton<IFocusScoring, FocusScoringLocal>();
        }
        // Transient means the container creates a new instance each time this service is resolved.
        services.AddTransient<IAutoFocusImageSavingService, AutoFocusImageSavingService>();
        services.AddSingleton<ICameraAutoFocusService, CameraAutoFocusService>();
    }
}
