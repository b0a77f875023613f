/*
 * Registers device adapter services in a dependency injection container: transient barcode scanner
 * and camera factories, plus one singleton captured-frame saver whose implementation is picked by
 * operating system.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Abstractions;
using Flash.Infrastructure.DeviceAdapters.BarcodeScannerAdapter.Core;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.ImageSaving;
using Microsoft.Extensions.DependencyInjection;

// ReSharper disable ConditionIsAlwaysTrueOrFalse

// ReSharper disable CheckNamespace
namespace Flash.Infrastructure.DeviceAdapters.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    public static void AddDeviceAdapters(this IServiceCollection services)
    {
        // Transient registration gives each resolving consumer its own factory instance.
        services.AddTransient<IBarcodeScannerFactory, BarcodeScannerFactory>();
        services.AddTransient<ICameraFactory, CameraFactory>();
        // Checked once at registration, so the chosen saver is fixed for the container's lifetime;
        // every non-Linux platform gets the local variant.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            services.AddSingleton<ICapturedFrameSaver, CapturedFrameSaver>();
        }
        else
        {
            services.AddSingleton<ICapturedFrameSaver, CapturedFrameSaverLocal>();
        }
    }
}
