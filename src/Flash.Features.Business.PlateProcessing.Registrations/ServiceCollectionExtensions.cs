/*
 * Registers the plate processing feature and the operator services in a dependency injection
 * container through two extension methods on IServiceCollection. The first adds a hosted buffer
 * manager, the task and plate sequencers, the plate info event hub, the message buffer and two
 * MediatR handlers; the second adds the command container, the operator, the validators and the
 * helpers. Singletons share one instance per container, while transient helpers are built anew on
 * each resolution.
 */
using System.Diagnostics.CodeAnalysis;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.PlateSequencer;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.PlateProcessing.Core;
using Flash.Features.Business.PlateProcessing.Core.PlateSequencer;
using Flash.Features.Business.PlateProcessing.Core.TaskSequencer;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Features.Business.PlateProcessing.Operator.Helpers;
using Flash.Features.Business.PlateProcessing.Operator.Operator;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Validation;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.Business.PlateProcessing.Registrations;
[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    public static void AddPlateProcessingFeature(this IServiceCollection services)
    {
        // The host starts hosted services when it starts and stops them on shutdown.
        services.AddHostedService<FlashPlateMessageBufferManager>();

        services.AddSingleton<IRunStepToTaskConverter, RunStepToTaskConverter>();
        // The class is qualified by its namespace because the imported namespace of the same name
        // would otherwise make the bare name ambiguous.
        services.AddSingleton<ITaskSequencer, Core.TaskSequencer.TaskSequencer>();
        services.AddSingleton<IFlashPlateInfoDataEventHub, FlashPlateInfoDataEventHub>();
        services.AddTransient<INotificationHandler<ProgressChangedMessage>, UpdateTimeEstimationHandler>();
        services.AddSingleton<IFlashPlateMessageBuffer, FlashPlateMessageBuffer>();
        services.AddSingleton<IRequestHandler<SensorReadErrorRequest, bool>, SensorReadErrorHandler>();
        services.AddSingleton<IPlateSequencersContainer, PlateSequencersContainer>();
    }

    public static void ConfigureFlashOperatorServices(this IServiceCollection services)
    {
        services.AddSingleton<ICommandsContainer, CommandsContainer>();
        services.AddSingleton<NormalOperator>();
        services.AddSingleton<IProfileValidator, ProfileValidator>();
        services.AddSingleton<ITcCompatibilityChecker, TcCompatibilityChecker>();

        // Both interfaces forward to the one NormalOperator singleton, so initializing through
        // INormalOperatorInitializer affects the instance served as INormalOperator; separate type
        // mappings would create two instances.
        services.AddSingleton<INormalOperator>(sp => sp.GetRequiredService<NormalOperator>());
        services.AddSingleton<INormalOperatorInitializer>(sp => sp.GetRequiredService<NormalOperator>());

        services.AddTransient<IAvailableSlotHelper, AvailableSlotHelper>();
        services.AddSingleton<IDrawerService, DrawerService>();
        services.AddTransient<IPngMetadataHelper, PngMetadataHelper>();
        services.AddTransient<IImagingChannelsProvider, ImagingChannelsProvider>();
    }
}
