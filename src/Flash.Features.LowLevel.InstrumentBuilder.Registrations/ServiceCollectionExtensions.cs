using Flash.Common.Services.HardwareInfo;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Driver;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Core;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Core;
using Flash.Utils.Time;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Talbetra.Flash.Driver;

namespace Flash.Features.LowLevel.InstrumentBuilder.Registrations
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The instrument: its modules, built once from the shipped settings on first use, the hardware info over
        /// them and the hardware statistics the modules keep.
        /// </summary>
        public static void AddInstrument(this IServiceCollection services)
        {
            services.TryAddSingleton<IDelayer, Delayer>();
            services.TryAddSingleton<ISystemClock, SystemClock>();
            services.AddSingleton<ISystemInformationProvider, SystemInformationProvider>();

            // The simulated instrument: there is no Teldedex bus nor instrument functions library.
            services.AddSingleton<ITeldedexDependenciesProvider, SimulatedTeldedexDependenciesProvider>();
            services.AddSingleton<IInstrumentFunctionLifecycleService, SimulatedInstrumentFunctionLifecycleService>();

            // One selector for the builder (which adds a statistics service per thermocycler) and the statistics service.
            services.AddSingleton<IThermocyclerStatisticsServiceSelector, ThermocyclerStatisticsServiceSelector>();
            services.AddSingleton<IImagerStatisticsService, ImagerStatisticsService>();
            services.AddSingleton<IPrimerRollerStatisticsService, PrimerRollerStatisticsService>();
            services.AddSingleton<IPlatesRunStatisticsService, PlatesRunStatisticsService>();
            services.AddSingleton<IHardwareStatisticsService, HardwareStatisticsService>();

            services.AddSingleton<IInstrumentBuilder, Core.InstrumentBuilder>();
            services.AddSingleton<IInstrumentModules, InstrumentModules>();
            services.AddSingleton<InstrumentHardwareInfo>();
            services.AddSingleton<IHardwareInfo>(sp => sp.GetRequiredService<InstrumentHardwareInfo>());
            services.AddSingleton<IModulesAccessor>(sp => sp.GetRequiredService<InstrumentHardwareInfo>());
        }
    }
}
