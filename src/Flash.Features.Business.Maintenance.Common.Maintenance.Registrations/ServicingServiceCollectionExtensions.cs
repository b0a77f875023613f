/*
 * Registers the servicing, imager calibration and hand calibration services with the dependency
 * injection container, all as singletons. Four shared registrations use TryAdd so that whichever
 * registration method runs first decides them: the container, the evaluator, the sequence file
 * saver and the thermocycler servicing service. The rest use Add, so calling this method twice
 * registers them twice.
 */
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.Features.Business.HandCalibration.Abstractions.GripperCalibration;
using Flash.Features.Business.HandCalibration.Abstractions.ManualCalibration;
using Flash.Features.Business.HandCalibration.Core;
using Flash.Features.Business.HandCalibration.Core.AutomaticCalibration;
using Flash.Features.Business.HandCalibration.Core.GripperCalibration;
using Flash.Features.Business.HandCalibration.Core.ManualCalibration;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.InternalReporting.Core;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Core.Imager;
using Flash.Features.Business.Maintenance.Common.Maintenance.Operator;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations;

public static class ServicingServiceCollectionExtensions
{
    /// <summary>
    /// Servicing (api/servicing), imager servicing and hand calibration (automatic, manual, gripper, teaching settings).
    /// </summary>
    public static IServiceCollection AddServicingAndHandCalibration(this IServiceCollection services)
    {
        // the maintenance spine and the cycler servicing they use, unless registered before
        services.TryAddSingleton<IMaintenanceCommandContainer, MaintenanceCommandContainer>();
        // When this runs before AddMaintenanceAndCyclerCalibration, that method's Add still
        // appends its transient evaluator, and single resolution takes the last registration, so
        // the transient one is what services get.
        services.TryAddSingleton<IMaintenanceCommandEvaluator, MaintenanceCommandEvaluator>();
        services.TryAddSingleton<ISaveSequenceFileService, SaveSequenceFileService>();
        // The same holds for the thermocycler servicing service, which the other method registers
        // as transient.
        services.TryAddSingleton<IThermocyclerServicingService, ThermocyclerServicingService>();

        services.AddSingleton<IServiceOperator, ServiceOperator>();
        services.AddSingleton<IServiceOperatorHelper, ServiceOperatorHelper>();
        services.AddSingleton<IImagerCalibrationService, ImagerCalibrationService>();
        services.AddSingleton<IHandCalibrationCommonOperationsService, HandCalibrationCommonOperationsService>();
        // The container resolves dependencies regardless of registration order; only duplicates of
        // one service type are order-sensitive.
        services.AddSingleton<IGripperCalibrationProgressNotifier, GripperCalibrationProgressNotifier>();
        services.AddSingleton<IAutomaticHandCalibrationService, AutomaticHandCalibrationService>();
        services.AddSingleton<IManualHandCalibrationService, ManualHandCalibrationService>();
        services.AddSingleton<IHandGripperCalibrationService, HandGripperCalibrationService>();
        services.AddSingleton<IHandTeachingOffsetService, HandTeachingOffsetService>();
        services.AddSingleton<IHandTeachingSettingsService, HandTeachingSettingsService>();
        return services;
    }
}
