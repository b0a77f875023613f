/*
 * Runs one suite connection check per call and keeps a small state machine across calls: the last
 * connection state plus the last known compatibility. The test is started first, and if it has not
 * finished within MaxWaitForResponseFirstTime the status is published as "waiting" before the
 * result is awaited. A switch to a connected, compatible suite from a disconnected or
 * uninitialized state triggers certificate update, instrument registration and labware sync. A
 * disconnected result with compatibility reported OK triggers a time sync with the suite host.
 * Each change clears the token store (state changes only), updates the shared
 * SuiteConnectionStatus, logs and notifies.
 */
using Flash.Common.ServiceResponse;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Extensions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Notifiers;
using Flash.NorvoLio.Client.Services.Interfaces;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Microsoft.Extensions.DependencyInjection;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;

internal class SuiteConnectionWorkerService : ISuiteConnectionWorkerService
{
    private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
    private readonly ISuiteConnectionTestFactory _connectionTestFactory;
    private readonly ISuiteConnectionNotifier _notifier;
    private readonly IServiceProvider _serviceProvider;
    private readonly ISystemClock _systemClock;
    private readonly ICSWLogger _logger;
    private readonly ITokenStore _tokenStore;
    private readonly SuiteConnectionStatus _connectionStatus;

    /// <summary>
    /// Milliseconds, because it is passed to Task.Delay(int). The default 6000 gives the test six
    /// seconds before the "waiting" status is published.
    /// </summary>
    public int MaxWaitForResponseFirstTime { get; init; } = 6000;

    private enum ConnectionState { NotInitialized, Disconnected, WaitingForResponse, Connected}
    /// <summary>
    /// Never holds WaitingForResponse. The update logic either maps it to Disconnected or keeps the
    /// previous state, so this field only ever moves between the other three values.
    /// </summary>
    private ConnectionState _lastConnectionState = ConnectionState.NotInitialized;
    /// <summary>
    /// MinValue makes the first PeriodicLogging call log straight away.
    /// </summary>
    private DateTime _lastLog = DateTime.MinValue;
    /// <summary>
    /// Null means compatibility is unknown. This also counts as a change when compared with true or
    /// false.
    /// </summary>
    private bool? _wasCompatible;

    public SuiteConnectionWorkerService(SuiteConnectionStatus connectionStatus,
                                         ISoftwareSuiteConfiguration softwareSuiteConfiguration,
                                         ISuiteConnectionTestFactory connectionTestFactory,
                                         ISuiteConnectionNotifier notifier,
                                         IServiceProvider serviceProvider,
                                         ISystemClock systemClock,
                                         ICSWLogger logger,
                                         ITokenStore tokenStore)
    {
        _softwareSuiteConfiguration = softwareSuiteConfiguration;
        _connectionTestFactory = connectionTestFactory;
        _connectionStatus = connectionStatus;
        _serviceProvider = serviceProvider;
        _systemClock = systemClock;
        _notifier = notifier;
        _logger = logger;
        _tokenStore = tokenStore;
    }
    
    public async Task DoTest(CancellationToken cancellationToken)
    {
        (bool isConnected, bool? isCompatible) = await TestConnectionWithTimeRestriction(cancellationToken);

        // If the suite is connected but compatibility is false or null, the switch throws. The
        // status update below is then skipped for that call, and the worker logs it as a warning.
        switch (isConnected)
        {
            case true when isCompatible == true:
                if (_lastConnectionState is ConnectionState.Disconnected or ConnectionState.NotInitialized)
                {
                    await ProcessSynchronizationTasksAsync(cancellationToken);
                }
                break;
            case true:
                throw new InvalidOperationException("Could not be connected to not compatible Suite");
        }

        // Repair runs only when the suite is unreachable but was reported compatible. A null or
        // false compatibility does nothing here.
        if (!isConnected && isCompatible == true)
        {
            ProcessRepairTasks(cancellationToken);
        }

        PeriodicLogging(isConnected, isCompatible);

        // Publishes the final state of this call. If the earlier "waiting" update ran, this
        // usually publishes a second change back to Connected or Disconnected.
        UpdateStatusAndClearCacheAndNotifyIfNeeded(isConnected ? ConnectionState.Connected : ConnectionState.Disconnected,
                                                   isCompatible,
                                                   "connection state changed");
    }

    private async Task<(bool, bool?)> TestConnectionWithTimeRestriction(CancellationToken cancellationToken)
    {
        ISuiteEndpointTestService suiteConnectionTest = _connectionTestFactory.
                                                            CreateSuiteTestService(_softwareSuiteConfiguration.ConnectionSetting);
        
        // The test starts before the timeout race, so the delay runs alongside the test in flight
        // and does not delay it.
        Task<ConnectionCheckResult> testConnectionTask = suiteConnectionTest.TestConnectionAsync(false, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
        await SetSuiteStatusToUnavailableIfTestTakesTooLong(testConnectionTask, cancellationToken);
                
        cancellationToken.ThrowIfCancellationRequested();
        ConnectionCheckResult connectionCheckResult = await testConnectionTask;
                
        cancellationToken.ThrowIfCancellationRequested();
        // Connected means the summarized response code is Ok. Compatibility stays null when the
        // result carries no IncompatibleSuite value, and otherwise is true only when that value
        // equals Ok.
        return (connectionCheckResult.GetResponseSummarizedCode() == ServiceResponseCode.Ok, 
                connectionCheckResult.IncompatibleSuite.HasValue ? connectionCheckResult.IncompatibleSuite == ServiceResponseCode.Ok : null);
    }

    private async Task SetSuiteStatusToUnavailableIfTestTakesTooLong(Task<ConnectionCheckResult> testConnectionTask, CancellationToken ct)
    {
        // If the delay finishes first, or completes cancelled because ct fired, the returned task
        // is not the test task, so "waiting" is published. In the cancelled case the check on the
        // next line then throws.
        if (await Task.WhenAny(Task.Delay(MaxWaitForResponseFirstTime, ct), testConnectionTask) != testConnectionTask)
        {
            UpdateStatusAndClearCacheAndNotifyIfNeeded(ConnectionState.WaitingForResponse, null, context: "long connection checking");
        }
    }

    private void UpdateStatusAndClearCacheAndNotifyIfNeeded(ConnectionState currentConnectionState, bool? isCompatible, string context)
    {
        // The token store is cleared only when the connection state changes, not when
        // compatibility alone changes.
        if (_lastConnectionState != currentConnectionState)
        {
            _tokenStore.ClearTokenStore();
        }
        
        if (_lastConnectionState != currentConnectionState || _wasCompatible != isCompatible)
        {
            _connectionStatus.IsSuiteConnected = currentConnectionState == ConnectionState.Connected;
            _connectionStatus.IsSuiteCompatible = isCompatible;

            _logger.LogInfoForLogAnalyzer($"Suite Connection Worker - {context} - " +
                                          $"isConnection on last check:{_lastConnectionState}, " +
                                          $"isConnection now: {currentConnectionState}({_connectionStatus.IsSuiteConnected}), " +
                                          $"isCompatible:{_connectionStatus.IsSuiteCompatible}");

            // Trace on the first call with a slow test: NotInitialized goes to Waiting and null is
            // published as disconnected, but the state is stored as Disconnected. When the result
            // then arrives as Connected and compatible, ProcessSynchronizationTasksAsync still
            // runs because the last state is Disconnected.
            if (_lastConnectionState == ConnectionState.NotInitialized && 
                currentConnectionState == ConnectionState.WaitingForResponse)
            {
                //this is to prolong "initialization phase" in case a connection test response takes
                //still too long on the second test
                _lastConnectionState = ConnectionState.Disconnected;
                _wasCompatible = null;
            }
            else
            {
                // Example with a slow test while Connected: the token store is cleared and
                // disconnected is published, but the state stays Connected with compatibility
                // null. When the result arrives as Connected and compatible, only the
                // compatibility differs, so the status is republished without clearing tokens or
                // rerunning synchronization.
                _lastConnectionState = currentConnectionState != ConnectionState.WaitingForResponse ? 
                                       currentConnectionState : _lastConnectionState;
                _wasCompatible = isCompatible;
            }
                
            // The notifier receives a new instance holding a copy of the two flags, not the shared
            // status object.
            _notifier.NotifySuiteConnectionStatus(new SuiteConnectionStatus
            {
                IsSuiteConnected = _connectionStatus.IsSuiteConnected,
                IsSuiteCompatible = _connectionStatus.IsSuiteCompatible
            });
        }
    }

    private void PeriodicLogging(bool isConnected, bool? isCompatible)
    {
        DateTime dateTimeNow = _systemClock.UtcNow;
        // The interval comes from configuration in seconds and is compared against UTC clock time,
        // so this logs at most once per interval no matter how often DoTest is called.
        if (dateTimeNow - _lastLog > TimeSpan.FromSeconds(_softwareSuiteConfiguration.ConnectionCheckLoggingIntervalInSeconds))
        {
            _logger.LogInfoForLogAnalyzer($"Suite Connection Worker - regular log - " +
                                          $"isConnected:{isConnected}({_lastConnectionState}), isCompatible:{isCompatible}");
            _lastLog = dateTimeNow;
        }
    }

    /// <summary>
    /// Each call creates a new DI scope, so scoped services are resolved fresh and disposed when
    /// the method returns. Cancellation is checked only after the sync call has finished.
    /// </summary>
    private void ProcessRepairTasks(CancellationToken ct)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
                            
        ISuiteImportantCommunicationTaskService imporantSuiteCommunicationTaskService =  
            scope.ServiceProvider.GetRequiredService<ISuiteImportantCommunicationTaskService>();
                            
        imporantSuiteCommunicationTaskService.SynchronizeTimeWithSuiteHost();

        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The steps run strictly in order: certificate store, then registration, then labware.
    /// Cancellation is checked after each step. The certificate result is only logged, so
    /// registration goes ahead even when it is false.
    /// </summary>
    private async Task ProcessSynchronizationTasksAsync(CancellationToken ct)
    {
        using IServiceScope scope = _serviceProvider.CreateScope();
            
        ISuiteImportantCommunicationTaskService 
            establishingConnectionService = scope.ServiceProvider.GetRequiredService<ISuiteImportantCommunicationTaskService>();
        ITrustCertificateService trustCertificateService = 
            scope.ServiceProvider.GetRequiredService<ITrustCertificateService>();
        
        bool certificateTrusted = await trustCertificateService.UpdateStoreAsync();

        _logger.LogInfoForLogAnalyzer($"Suite Connection Worker - update NorvoLio certificate. " +
                                      $"Certificate trusted: {certificateTrusted}");
        ct.ThrowIfCancellationRequested();
            
        await establishingConnectionService.RegisterInstrumentAsync();
        _logger.LogInfoForLogAnalyzer("Suite Connection Worker - instrument registered.");
        ct.ThrowIfCancellationRequested();
            
        await establishingConnectionService.SynchronizeLabwareFilesAsync();
        _logger.LogInfoForLogAnalyzer("Suite Connection Worker - labware downloaded.");
        ct.ThrowIfCancellationRequested();
    }
}
