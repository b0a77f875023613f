/*
 * Registers the Suite synchronization pieces: a delayer, the activity and audit trail
 * synchronizers as singletons, and the synchronization service as scoped.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Feature.LowLevel.SuiteSynchronization.Abstractions;
using Flash.Feature.LowLevel.SuiteSynchronization.Core;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;
using Flash.Utils.Time;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Flash.Feature.LowLevel.SuiteSynchronization.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The synchronizers of the database queue; SuiteSynchronizerWorker (a hosted service) runs them.
    /// </summary>
    public static void AddSuiteSynchronization(this IServiceCollection services)
    {
        // TryAdd leaves an IDelayer that was registered earlier in place.
        services.TryAddSingleton<IDelayer, Delayer>();
        services.AddSingleton<IActivitySynchronizer, ActivitySynchronizer>();
        services.AddSingleton<IAuditTrailSynchronizer, AuditTrailSynchronizer>();
        // Scoped, so a new SuiteSynchronizationService is created per DI scope rather than shared
        // by the singletons.
        services.AddScoped<ISuiteSynchronizationService, SuiteSynchronizationService>();
    }
}
