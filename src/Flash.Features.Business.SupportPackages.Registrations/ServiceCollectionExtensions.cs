/*
 * Registers the support package types as singletons: the file masking provider, journal log
 * converter, package builder and zip generator, plus the service and the upload worker, alongside
 * the file system, delay and clock utilities they may need.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.SupportPackages.Core.Journal;
using Flash.Features.Business.SupportPackages.Core.Obfuscation.Provider;
using Flash.Features.Business.SupportPackages.Core.Service;
using Flash.Features.Business.SupportPackages.Core.Service.Builder;
using Flash.Features.Business.SupportPackages.Core.Service.Generator;
using Flash.Features.Business.SupportPackages.Core.Worker;
using Flash.Utils.FileSystem;
using Flash.Utils.Time;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Flash.Features.Business.SupportPackages.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Support packages and their scheduled upload worker (started by the application initializer).
    /// One service: an export is cancelled through the instance that runs it.
    /// </summary>
    public static void AddSupportPackages(this IServiceCollection services)
    {
        // TryAdd leaves an earlier registration of these three utilities in place, so several
        // features can share them; the other types use Add, so calling this method twice registers
        // them twice.
        services.TryAddSingleton<IFileSystemUtility, FileSystemUtility>();
        services.TryAddSingleton<IDelayer, Delayer>();
        services.TryAddSingleton<ISystemClock, SystemClock>();
        services.AddSingleton<IJournalLogConverter, JournalLogConverter>();
        services.AddSingleton<IFileObfuscatorProvider, FileObfuscatorProvider>();
        services.AddSingleton<ISupportPackageBuilder, SupportPackageBuilder>();
        services.AddSingleton<ISupportPackageGenerator, SupportPackageGenerator>();
        services.AddSingleton<ISupportPackageService, SupportPackageService>();
        services.AddSingleton<ISupportPackageUploadWorker, SupportPackageUploadWorker>();
    }
}
