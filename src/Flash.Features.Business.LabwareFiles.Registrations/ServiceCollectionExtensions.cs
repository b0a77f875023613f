using System.Diagnostics.CodeAnalysis;
using Flash.Features.Business.LabwareFiles.Abstractions;
using Flash.Features.Business.LabwareFiles.Core;
using Flash.Features.Business.LabwareFiles.Core.FilesManager;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Storages.MicroplateStore.Core;
using Flash.Utils.FileSystem;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.LabwareFiles.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>The labware files shipped with the instrument.</summary>
    public const string BUILT_IN_DIRECTORY = "Config/Labware";

    /// <summary>The labware files downloaded from the Suite (replaced on each download).</summary>
    public const string EXTERNALS_DIRECTORY = "Config/Labware/Suite";

    /// <summary>
    /// The microplate references and the labware files they are loaded from.
    /// </summary>
    public static void AddLabwareFiles(this IServiceCollection services)
    {
        services.TryAddSingleton<IFileProvider, FileProvider>();
        services.AddSingleton<IMicroplateReferenceRepository, MicroplateReferenceRepository>();
        services.AddSingleton<ILabwareFilesManager>(sp =>
            new LabwareFilesManager(BUILT_IN_DIRECTORY, EXTERNALS_DIRECTORY, sp.GetRequiredService<ICSWLogger>()));
        services.AddSingleton<IMicroplateReferenceRepositoryUpdater, MicroplateReferenceRepositoryUpdater>();
        services.AddTransient<ILabwareSynchronizingService, LabwareSynchronizingService>();
    }
}
