/*
 * Registers the primer/roller maintenance services, all as singletons. The two calibration
 * services rely on the shared command container for their run's state, so they depend on the
 * maintenance command registrations, which this method does not add; the calibration or servicing
 * registration must be called too.
 */
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Features.Business.Maintenance.ExchangeRoller.Core;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations;

public static class PrimerRollerServiceCollectionExtensions
{
    /// <summary>
    /// The primer/roller's maintenance: filling and roll calibration (api/calibration/primer), servicing with a plate
    /// (api/servicing/primer-roller) and the roller exchange.
    /// </summary>
    public static IServiceCollection AddPrimerRollerMaintenance(this IServiceCollection services)
    {
        // These singletons hold no run themselves; the run lives in the command container.
        services.AddSingleton<IPrimerFillingCalibrationService, PrimerFillingCalibrationService>();
        services.AddSingleton<IPrimerRollCalibrationService, PrimerRollCalibrationService>();
        services.AddSingleton<IPrimerRollerServicingService, PrimerRollerServicingService>();
        services.AddSingleton<IExchangeRollerService, ExchangeRollerService>();
        return services;
    }
}
