/*
 * Registers the over/undershoot function as a singleton built by a factory from cached settings,
 * so it is created on first resolution and all consumers share that one instance.
 */
using Flash.DataModel.Modules;
using Flash.Module.Thermocycler.FunctionalFeatures;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Module.ThermoCycler;

[ExcludeFromCodeCoverage]
public static class FlashModuleThermocyclerConfigurator
{
    public static void ConfigureFlashModuleThermocyclerServices(this IServiceCollection services)
    {
        services.AddSingleton<IOverUndershootFunction>(_ =>
        {
            var cacheService = _.GetService<ICacheService>()!;
            // Uses the settings cached under ModuleType.Thermocycler plus "0". The cycler's
            // minimum, maximum and ambient temperatures from those settings become the function's
            // bounds.
            var setting = cacheService.GetThermocyclerModuleSettings(ModuleType.Thermocycler + "0").Item1;
            var cyclerSetting = setting.CyclerSetting;
            return new OverUndershootFunction(
                cacheService.GetOverUndershootSettings(),
                cyclerSetting.MinTemperature,
                cyclerSetting.MaxTemperature,
                cyclerSetting.MinAmbientTemperature
            );
        });
    }

}
