/*
 * Stops the application's background workers and hardware when the host begins a graceful stop.
 * RegisterShutdown hooks Shutdown onto the host's ApplicationStopping token, so none of this runs
 * until that call has been made. Shutdown then works in a fixed order: it stops the workers, marks
 * shutdown as started and runs a scoped synchronization-task check. After that it aborts pending
 * commands, shuts down each hardware module and the instrument functions service, and flushes
 * log4net. The hardware module references come from IHardwareInfo once, at construction, and are
 * reused at shutdown.
 */
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Utils.Misc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;
using Flash.Features.Business.LabAutomation.Core.Workers;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.TemporaryDataCleaners.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.PrimerRoller;
using Flash.Module.Thermocycler;
using Flash.NorvoLio.Client.Worker;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using log4net;
using Microsoft.Extensions.Hosting;
using Flash.Common.Services.HardwareInfo.Abstractions;
using IServiceProvider = System.IServiceProvider;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core
{
    public sealed class ApplicationFinalizer : IApplicationFinalizer
    {
        private readonly IHostApplicationLifetime _hostApplicationLifetime;
        private readonly IInstrumentFunctionLifecycleService _instrumentFunctionLifecycleService;
        private readonly ICSWLogger _logger;
        private readonly ISupportPackageUploadWorker _supportPackageUploadWorker;
        private readonly ITemporaryDataCleanerWorker _temporaryDataCleanerWorker;
        private readonly NorvoLioStatusSynchronizerWorker _norvoLioStatusSynchronizerWorker;
        private readonly LabAutomationHeartBeatWorker _heartBeatWorker;
        private readonly LabAutomationWorker _labAutomationWorker;
        private readonly IServiceProvider _serviceProvider;
        private readonly IBarcodeScannerModule _barcodeScannerModule;
        /// <summary>
        /// Taken from IHardwareInfo.DrawerModules at construction; if the array is empty, the
        /// drawer loop in StopDevices does nothing.
        /// </summary>
        private readonly IDrawerModule[] _drawerModules;
        private readonly IHandModule _handModule;
        private readonly IImagerModule _imagerModule;
        private readonly IPrimerRollerModule _primerRollerModule;
        private readonly ITCModule[] _thermoCyclerModules;
        private readonly ICommandsContainer _commandsContainer;

        public ApplicationFinalizer(
            ICSWLogger logger,
            IHardwareInfo hardwareInfo,
            ICommandsContainer commandsContainer,
            IHostApplicationLifetime hostApplicationLifetime,
            ISupportPackageUploadWorker supportPackageUploadWorker,
            ITemporaryDataCleanerWorker temporaryDataCleanerWorker,
            IInstrumentFunctionLifecycleService instrumentFunctionLifecycleService,
            NorvoLioStatusSynchronizerWorker norvoLioStatusSynchronizerWorker,
            LabAutomationHeartBeatWorker heartBeatWorker,
            LabAutomationWorker labAutomationWorker,
            IServiceProvider serviceProvider)
        {
            _instrumentFunctionLifecycleService = instrumentFunctionLifecycleService;
            _commandsContainer = commandsContainer;
            _logger = logger;
            _supportPackageUploadWorker = supportPackageUploadWorker;
            _temporaryDataCleanerWorker = temporaryDataCleanerWorker;
            _hostApplicationLifetime = hostApplicationLifetime;
            _norvoLioStatusSynchronizerWorker = norvoLioStatusSynchronizerWorker;
            _heartBeatWorker = heartBeatWorker;
            _labAutomationWorker = labAutomationWorker;
            // Module references are read from IHardwareInfo here, once. StopDevices uses these
            // captured values and does not ask IHardwareInfo again at shutdown.
            _handModule = hardwareInfo.HandModule;
            _primerRollerModule = hardwareInfo.PrimerRollerModule;
            _thermoCyclerModules = hardwareInfo.ThermoCyclerModules;
            _imagerModule = hardwareInfo.ImagerModule;
            _drawerModules = hardwareInfo.DrawerModules;
            _barcodeScannerModule = hardwareInfo.BarcodeScannerModule;
            _serviceProvider = serviceProvider;
        }

        public void RegisterShutdown()
        {
            // The callback runs synchronously when the host cancels ApplicationStopping. Calling
            // this method twice registers Shutdown twice, so the whole sequence would run twice.
            _hostApplicationLifetime.ApplicationStopping.Register(Shutdown);
        }

        private void Shutdown()
        {
            _logger.LogInfo("==========> Shutting down started <==========");

            // Workers stop before ShutdownStatus is flagged, commands are aborted and devices are
            // shut down. StopWorkers has no exception wrapper, so an exception there leaves
            // Shutdown before any later step runs.
            StopWorkers();

            _logger.LogInfo("==> Shutting down: ApplicationFinalizer");
            ShutdownStatus.SetShutdownStarted();

            _logger.LogInfo("Cleaning tasks...");
            // The callback is synchronous, so the async cleanup is blocked on with
            // GetAwaiter().GetResult(). LogException is passed as the handler for any exception
            // the step raises.
            MiscUtils.TryCatchAction(() => CleanTasks()
                .GetAwaiter().GetResult(), LogException);

            _logger.LogInfo("Aborting all commands...");
            _commandsContainer.AbortAllCommands();

            _logger.LogInfo("Stopping devices...");
            StopDevices();

            _logger.LogInfo("Shutting down instrument functions lib...");
            _instrumentFunctionLifecycleService.Shutdown();

            _logger.LogInfo("==========> Shutting down finished <==========");
            // Waits up to 5000 ms for log4net appenders to write buffered events, so the shutdown
            // lines above can reach their output before the process ends.
            LogManager.Flush(5000);
        }

        private async Task CleanTasks()
        {
            // The task service is resolved from a fresh scope, not from the root provider. The
            // using disposes that scope, and the scoped services it created, when the method
            // returns.
            using var scope = _serviceProvider.CreateScope();
            var scopedProvider = scope.ServiceProvider;
            var importantCommunicationTaskService = scopedProvider.GetRequiredService<ISuiteImportantCommunicationTaskService>();
            // Passes a fixed true, whereas startup passes the current suite connection status.
            await importantCommunicationTaskService.CreateMissingPlateExperimentSynchronizationTaskAsync(true);
        }

        private void StopWorkers()
        {
            // GetType().Name logs the concrete class behind the interface. The remaining workers
            // are held as concrete types and are logged with fixed names.
            _logger.LogInfo("==> Shutting down: " + _supportPackageUploadWorker.GetType().Name);
            _supportPackageUploadWorker.StopWorker();

            _logger.LogInfo("==> Shutting down: " + _temporaryDataCleanerWorker.GetType().Name);
            _temporaryDataCleanerWorker.StopWorker();

            _logger.LogInfo("==> Shutting down: NorvoLioStatusSynchronizerWorker");
            _norvoLioStatusSynchronizerWorker.Stop();

            _logger.LogInfo("==> Shutting down: LabAutomationWorker");
            _labAutomationWorker.StopWorker();

            _logger.LogInfo("==> Shutting down: LabAutomationHeartBeatWorker");
            _heartBeatWorker.StopWorker();
        }

        private void StopDevices()
        {
            _logger.LogInfo("Shutting down devices...");

            // Each module call gets its own TryCatchAction wrapper with LogException as the
            // handler, so exceptions are handled per module and not for the block as a whole.
            MiscUtils.TryCatchAction(() => _handModule.ShutDown(), LogException);
            MiscUtils.TryCatchAction(() => _imagerModule.Shutdown(), LogException);
            MiscUtils.TryCatchAction(() => _primerRollerModule.Shutdown(), LogException);
            MiscUtils.TryCatchAction(() => _barcodeScannerModule.ShutDown(), LogException);

            foreach (var drawer in _drawerModules)
            {
                MiscUtils.TryCatchAction(() => drawer.Shutdown(), LogException);
            }

            foreach (var cycler in _thermoCyclerModules)
            {
                MiscUtils.TryCatchAction(() => cycler.ShutDown(), LogException);
            }
        }

        /// <summary>
        /// Logs the exception's message together with the exception object; every wrapped step uses
        /// this as its handler.
        /// </summary>
        private void LogException(Exception ex)
        {
            _logger.LogException(ex.Message, ex);
        }
    }
}
