/*
 * Two ISuiteEndpointTestService implementations each yield a ConnectionCheckResult for the
 * injected SuiteConnectionSettings. The first holds a Suite connection code and the second a
 * compatibility code. NewSuiteEndpointTestService hands the check straight to the examine service.
 * CurrentSuiteEndpointTestService first runs an authorized test. Only when that test's status does
 * not map to Ok does it log and fall back to the examine service, merging the two outcomes.
 * Neither class keeps mutable state, and the cancellation token reaches only the authorized test.
 */
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.DataModel.Suite;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Extensions;
using Flash.NorvoLio.Client.Helpers;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.TestServices;

/// <summary>
/// Tests an address the instrument is not connected to: does a compatible Suite answer there.
/// </summary>
internal sealed class NewSuiteEndpointTestService : ISuiteEndpointTestService
{
    private readonly SuiteConnectionSettings _connectionSettings;
    private readonly IExamineConnectionComponentsService _examineConnection;

    public NewSuiteEndpointTestService(SuiteConnectionSettings connectionSettings, IExamineConnectionComponentsService examineConnection)
    {
        _connectionSettings = connectionSettings;
        _examineConnection = examineConnection;
    }

    public Task<ConnectionCheckResult> TestConnectionAsync(bool testUrl, CancellationToken cancellationToken)
    {
        // The cancellation token goes nowhere here, because ExamineAsync takes only the settings
        // and the testUrl flag.
        return _examineConnection.ExamineAsync(_connectionSettings, testUrl);
    }
}

/// <summary>
/// Tests the connected address as the instrument talks to it (with its authorization); when that fails,
/// examines whether the Suite is there and compatible (e.g. refusing the token only).
/// </summary>
internal sealed class CurrentSuiteEndpointTestService : ISuiteEndpointTestService
{
    private readonly SuiteConnectionSettings _connectionSettings;
    private readonly IExamineConnectionComponentsService _examineConnection;
    private readonly ITestConnectionService _testConnectionService;
    private readonly INorvoLioStatus _norvoLioStatus;
    private readonly ICSWLogger _logger;

    public CurrentSuiteEndpointTestService(SuiteConnectionSettings connectionSettings,
                                           IExamineConnectionComponentsService examineConnection,
                                           ITestConnectionService testConnectionService,
                                           INorvoLioStatus norvoLioStatus,
                                           ICSWLogger logger)
    {
        _connectionSettings = connectionSettings;
        _examineConnection = examineConnection;
        _testConnectionService = testConnectionService;
        _norvoLioStatus = norvoLioStatus;
        _logger = logger;
    }

    public async Task<ConnectionCheckResult> TestConnectionAsync(bool testUrl, CancellationToken cancellationToken)
    {
        // This authorized test runs first, with the same settings and credentials the instrument
        // uses for real traffic.
        TestConnectionResult result = await _testConnectionService.TestConnectionWithAuthorizationAsync(_connectionSettings, cancellationToken);
        // The raw status becomes a ServiceResponseCode so it can be compared with Ok and, on
        // failure, reused in the merged result below.
        ServiceResponseCode connection = result.StatusCode.ToSuiteConnectionCode();
        if (connection == ServiceResponseCode.Ok)
        {
            // Once the instrument reached the Suite, the second code reflects version acceptance:
            // a false IsAcceptVersion yields (Ok, SuiteConnectionProblem).
            return new ConnectionCheckResult(connection,
                result.IsAcceptVersion ? ServiceResponseCode.Ok : ServiceResponseCode.SuiteConnectionProblem);
        }

        // The raw status and NorvoLio health are logged only on the failing path, before the
        // unauthenticated examination.
        _logger.LogDebug($"{_norvoLioStatus.Id} Connection check - Suite refused the instrument ({result.StatusCode}), " +
                         $"NorvoLio master healthy: {_norvoLioStatus.IsMasterHealthy}.");

        ConnectionCheckResult examined = await _examineConnection.ExamineAsync(_connectionSettings, testUrl);
        // If the examination reaches the Suite (Ok), the authorized test's own non-Ok code is
        // kept, so a Suite that answers but refuses the token still reports that refusal;
        // otherwise the examination's failure code wins. Compatibility always comes from the
        // examination. Example: the authorized test maps to X (not Ok) and the examination gives
        // (Ok, Ok), so the result is (X, Ok).
        return new ConnectionCheckResult(examined.SuiteConnection == ServiceResponseCode.Ok ? connection : examined.SuiteConnection,
            examined.IncompatibleSuite);
    }
}
