/*
 * Brings the application up at startup in a fixed order. InitializeAsync logs the software
 * version, refreshes microplate references from files and runs module initialization through the
 * operator. It then starts the background workers and creates any missing plate experiment
 * synchronization tasks. Only when module initialization reported Success does it queue a scan of
 * all barcodes. Workers start whether or not initialization succeeded, but an exception from the
 * operator's Initialize leaves InitializeAsync before they start.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.JournalLogs.Abstractions;
using Flash.DataModel.Service;
using Flash.Features.Business.LabAutomation.Core.Workers;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.TemporaryDataCleaners.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.NorvoLio.Client.Worker;
using Flash.Utils.Application;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.DependencyInjection;
using IServiceProvider = System.IServiceProvider;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Features.Business.LabwareFiles.Abstractions;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core
{
    public sealed class ApplicationInitializer : IApplicationInitializer
    {
        private readonly ICSWLogger _logger;
        private readonly LabAutomationHeartBeatWorker _heartBeatWorker;
        private readonly LabAutomationWorker _labAutomationWorker;
        private readonly IServiceProvider _serviceProvider;
        private readonly IJournalLogsService _journalLogsService;
        private readonly IInitializeOperator _initializeOperator;
        private readonly ISuiteConnectionStatusService _suiteConnectionStatus;
        private readonly INormalOperatorInitializer _normalOperatorInitializer;
        private readonly ISupportPackageUploadWorker _supportPackageUploadWorker;
        private readonly ITemporaryDataCleanerWorker _temporaryDataCleanerWorker;
        private readonly NorvoLioStatusSynchronizerWorker _norvoLioStatusSynchronizerWorker;
        private readonly IMicroplateReferenceRepositoryUpdater _microplateReferenceRepositoryUpdater;

        public ApplicationInitializer(
            ICSWLogger logger,
            IServiceProvider serviceProvider,
            IJournalLogsService journalLogsService,
            IInitializeOperator initializeOperator,
            ISuiteConnectionStatusService suiteConnectionStatus,
            INormalOperatorInitializer normalOperatorInitializer,
            ISupportPackageUploadWorker supportPackageUploadWorker,
            ITemporaryDataCleanerWorker temporaryDataCleanerWorker,
            NorvoLioStatusSynchronizerWorker norvoLioStatusSynchronizerWorker,
            IMicroplateReferenceRepositoryUpdater microplateReferenceRepositoryUpdater,
            LabAutomationHeartBeatWorker heartBeatWorker,
            LabAutomationWorker labAutomationWorker)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _journalLogsService = journalLogsService;
            _initializeOperator = initializeOperator;
            _suiteConnectionStatus = suiteConnectionStatus;
            _normalOperatorInitializer = normalOperatorInitializer;
            _supportPackageUploadWorker = supportPackageUploadWorker;
            _temporaryDataCleanerWorker = temporaryDataCleanerWorker;
            _norvoLioStatusSynchronizerWorker = norvoLioStatusSynchronizerWorker;
            _microplateReferenceRepositoryUpdater = microplateReferenceRepositoryUpdater;
            _heartBeatWorker = heartBeatWorker;
            _labAutomationWorker = labAutomationWorker;
        }

        public async Task InitializeAsync()
        {
            // log version
            _logger.LogInfo($"==> Software version: {AssemblyUtil.GetVersion()} <==");
            // This call is synchronous; an exception here ends InitializeAsync before any module
            // is initialized or any worker is started.
            _microplateReferenceRepositoryUpdater.UpdateFromFiles();
            var initializationSucceeded = await InitializeModules();

            // Runs regardless of initializationSucceeded, so the workers also run after a failed
            // module initialization.
            StartWorkers();

            // Runs after the workers have started. It passes the current suite connection state,
            // unlike the fixed true used at shutdown.
            await HandleDbInconsistencies();

            if (initializationSucceeded)
            {
                _normalOperatorInitializer.QueueScanAllBarcodesOnInitialization();
            }

            _logger.LogInfo("==========> Application initializer finished <==========");
        }

        /// <summary>
        /// Resolves the task service from a short-lived scope, which is disposed when the method
        /// returns.
        /// </summary>
        private async Task HandleDbInconsistencies()
        {
            _logger.LogInfo("=====> Handling Db inconsistencies)");
            using var scope = _serviceProvider.CreateScope();
            var scopedProvider = scope.ServiceProvider;
            var importantCommunicationTaskService = scopedProvider.GetRequiredService<ISuiteImportantCommunicationTaskService>();
            await importantCommunicationTaskService.CreateMissingPlateExperimentSynchronizationTaskAsync(_suiteConnectionStatus.IsConnected);
        }

        /// <summary>
        /// Starts six workers one after another with no exception handling. An exception from one
        /// leaves the later workers unstarted and ends InitializeAsync.
        /// </summary>
        private void StartWorkers()
        {
            _logger.LogInfo("=====> Starting workers (not hosted services!)");

            _logger.LogInfo("==> Starting: " + _supportPackageUploadWorker.GetType().Name);
            _supportPackageUploadWorker.StartWorker();

            _logger.LogInfo("==> Starting: " + _temporaryDataCleanerWorker.GetType().Name);
            _temporaryDataCleanerWorker.StartWorker();

            _logger.LogInfo("==> Starting: NormalOperator");
            _normalOperatorInitializer.StartWorker();

            _logger.LogInfo("==> Starting: NorvoLioStatusSynchronizerWorker");
            _norvoLioStatusSynchronizerWorker.Start();

            _logger.LogInfo("==> Starting: LabAutomationHeartBeatWorker");
            _heartBeatWorker.StartWorker();

            _logger.LogInfo("==> Starting: LabAutomationWorker");
            _labAutomationWorker.StartWorker();
        }

        private async Task<bool> InitializeModules()
        {
            _logger.LogInfo("=====> Initializing modules)");

            // Starts as null, so the finally block and the return can tell that Initialize never
            // produced a result.
            InitializeOperatorResult initializeResult = null;

            try
            {
                initializeResult = await _initializeOperator.Initialize();
            }
            finally
            {
                // The dump runs only when a result exists and reports an update. If Initialize
                // throws, the result is still null, nothing is dumped and the exception
                // propagates.
                if (initializeResult?.WasUpdatePerformed ?? false)
                {
                    // Dumps journal logs for the six hours up to now, in local time; for example,
                    // at 14:00 it covers 08:00 to 14:00.
                    _journalLogsService.DumpJournalLogs(DateTime.Now.Subtract(TimeSpan.FromHours(6)), DateTime.Now);
                }
            }

            // A null result yields false, and so does any code other than Success.
            return initializeResult?.ServiceResponseCode == ServiceResponseCode.Success;
        }
    }
}
