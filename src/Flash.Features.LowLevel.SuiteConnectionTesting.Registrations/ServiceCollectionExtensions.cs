/*
 * Registers the Suite connection testing services, and the clock and periodic timer they depend
 * on, in the dependency-injection container.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Notifiers;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.TestServices;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;
using Flash.Features.LowLevel.TimeSynchronization.Abstractions;
using Flash.Features.LowLevel.TimeSynchronization.Core;
using Flash.Utils.Time;
using Flash.Utils.Time.PeriodicTimer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The Suite connection state and its tests; SuiteConnectionSustainerWorker (a hosted service) keeps it.
    /// </summary>
    public static void AddSuiteConnectionTesting(this IServiceCollection services)
    {
        // TryAdd leaves in place any clock or timer creator that was registered earlier. The other
        // registrations use Add, which appends, so a second call adds another registration, and a
        // single resolve returns the last one.
        services.TryAddSingleton<ISystemClock, SystemClock>();
        services.TryAddSingleton<IPeriodicTimerCreator, PeriodicTimerCreator>();

        // Registered as its concrete type, one shared instance, so every service that asks for
        // SuiteConnectionStatus sees the same state.
        services.AddSingleton<SuiteConnectionStatus>();
        services.AddSingleton<ISuiteConnectionStatusService, SuiteConnectionStatusService>();
        services.AddSingleton<IExamineConnectionComponentsService, ExamineConnectionComponentsService>();
        services.AddSingleton<ISuiteConnectionTestFactory, SuiteConnectionTestFactory>();
        services.AddSingleton<ISuiteConnectionNotifier, SuiteConnectionNotifier>();
        services.AddSingleton<ISuiteConnectionWorkerService, SuiteConnectionWorkerService>();
        services.AddSingleton<ITimeSynchronizationHelper, TimeSynchronizationHelper>();
        // Transient: each resolve gets a new instance, and it keeps nothing between calls beyond
        // its injected dependencies.
        services.AddTransient<ITrustCertificateService, TrustCertificateService>();
        // Scoped: one instance per dependency-injection scope, unlike the singletons above.
        services.AddScoped<ISuiteImportantCommunicationTaskService, SuiteImportantCommunicationTaskService>();
    }
}
