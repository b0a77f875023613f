/*
 * Registers with the dependency injection container the shared maintenance command services and
 * the thermocycler and transport lock calibration and servicing services. The container is a
 * singleton, so every service resolving it sees the same commands; the evaluator is transient, a
 * fresh one per resolution. The file system utility uses TryAdd so an earlier registration is
 * kept, while every other line uses Add, so calling this twice adds duplicate registrations and
 * the last one wins on single resolution.
 */
using Flash.Feature.LowLevel.FileWatcher.Abstractions;
using Flash.Feature.LowLevel.FileWatcher.Core;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions.Models;
using Flash.Features.Business.Maintenance.Calibration.Core;
using Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler;
using Flash.Features.Business.Maintenance.Calibration.Core.TransportLock;
using Flash.Features.Business.Maintenance.Common.Maintenance.Operator;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler;
using Flash.Features.LowLevel.PdfSimple.Abstractions;
using Flash.Features.LowLevel.PdfSimple.Core;
using Flash.Utils.FileSystem;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations;

public static class CalibrationServiceCollectionExtensions
{
    /// <summary>
    /// The maintenance command spine (container, evaluator, notifier), the calibration status, thermocycler calibration
    /// (report, outputs) and servicing, and the transport lock calibration.
    /// </summary>
    public static IServiceCollection AddMaintenanceAndCyclerCalibration(this IServiceCollection services)
    {
        // One container for the whole app: the calibration services look up their running command
        // in it, so a second instance would lose track of runs.
        services.AddSingleton<IMaintenanceCommandContainer, MaintenanceCommandContainer>();
        // it keeps the checks of one request: one each
        services.AddTransient<IMaintenanceCommandEvaluator, MaintenanceCommandEvaluator>();
        services.AddSingleton<IMaintenanceCommandNotifier, MaintenanceCommandNotifier>();
        services.AddSingleton<ICalibrationStatusService, CalibrationStatusService>();
        services.AddTransient<ITransportLockCalibrationService, TransportLockCalibrationService>();
        services.AddSingleton<IThermocyclerCalibrationOutputService, ThermocyclerCalibrationOutputService>();
        services.AddTransient<IThermocycleCalibrationService, ThermocycleCalibrationService>();
        services.AddTransient<IThermocyclerServicingService, ThermocyclerServicingService>();
        // ServicingService is registered by its class only, so consumers must ask for the concrete
        // type.
        services.AddTransient<ServicingService>();
        services.AddTransient<IThermocyclerCalibrationReportService, ThermocyclerCalibrationReportService>();
        services.AddTransient<IPdfGeneratorService, PdfGeneratorService>();
        services.AddSingleton<IFileWatcherService, FileWatcherService>();
        services.TryAddSingleton<IFileSystemUtility, FileSystemUtility>();
        return services;
    }
}
