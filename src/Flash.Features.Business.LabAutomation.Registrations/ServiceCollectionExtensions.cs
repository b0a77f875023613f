/*
 * Wires the lab automation feature into the dependency injection container: the service layer, the
 * health status tracker, two background workers, the command evaluator factory and the MediatR
 * handlers for drawer and experiment commands. MediatR resolves each handler from these
 * registrations by request type when a command payload is sent.
 */
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.BookDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.CloseDrawerManually;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.OpenDrawerManually;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.ReleaseDrawer;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Core;
using Flash.Features.Business.LabAutomation.Core.CommandHandlers;
using Flash.Features.Business.LabAutomation.Core.HeartBeat;
using Flash.Features.Business.LabAutomation.Core.Workers;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.Business.LabAutomation.Registrations;

[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Each call appends new descriptors, so calling it twice duplicates them, and single-service
    /// resolution then picks the last one added.
    /// </summary>
    public static void AddLabAutomation(this IServiceCollection services)
    {
        services.AddTransient<ILabAutomationApiService, LabAutomationApiService>();
        // Singletons live for the container's lifetime, so state these services hold is shared by
        // all callers; a transient they depend on is created once and kept.
        services.AddSingleton<ILabAutomationService, LabAutomationService>();
        services.AddSingleton<IInstrumentHealthStatusService, InstrumentHealthStatusService>();

        // The workers are registered only under their concrete types, so callers must request them
        // by class rather than through an interface.
        services.AddSingleton<LabAutomationWorker>();
        services.AddSingleton<LabAutomationHeartBeatWorker>();

        services.AddTransient<ICommandEvaluatorFactory, CommandEvaluatorFactory>();

        services.AddTransient<IRequestHandler<BookDrawerCommandPayload, AcknowledgeBase>, BookDrawerCommandHandler>();
        services.AddTransient<IRequestHandler<ReleaseDrawerCommandPayload, AcknowledgeBase>, ReleaseDrawerCommandHandler>();
        services.AddTransient<IRequestHandler<RunExperimentCommandPayload, AcknowledgeBase>, RunExperimentCommandHandler>();
        services.AddTransient<IRequestHandler<OpenDrawerCommandPayload, AcknowledgeBase>, OpenDrawerCommandHandler>();
        services.AddTransient<IRequestHandler<CloseDrawerCommandPayload, AcknowledgeBase>, CloseDrawerCommandHandler>();
        // The single-argument handler interface marks requests that return no acknowledgement
        // value, unlike the five handlers above.
        services.AddTransient<IRequestHandler<CloseDrawerManuallyPayload>, CloseDrawerManuallyCommandHandler>();
        services.AddTransient<IRequestHandler<OpenDrawerManuallyPayload>, OpenDrawerManuallyCommandHandler>();
    }
}
