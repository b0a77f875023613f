/*
 * Runs one test request through the tester client against a Suite address and turns the outcome
 * into a ConnectionCheckResult. The HTTP status gives the connection code and the version check
 * gives the compatibility code. If the request throws, a failure code is returned with no
 * compatibility.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Abstractions.Api;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.DataModel.Suite;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Extensions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.TestServices;

/// <summary>
/// Finds out whether a Suite answers at an address at all and whether it speaks the instrument's version,
/// without the instrument's authorization.
/// </summary>
public interface IExamineConnectionComponentsService
{
    Task<ConnectionCheckResult> ExamineAsync(SuiteConnectionSettings connectionSettings, bool testUrl);
}

internal sealed class ExamineConnectionComponentsService : IExamineConnectionComponentsService
{
    private readonly ISuiteConnectionTesterClient _testerClient;
    private readonly ICSWLogger _logger;

    public ExamineConnectionComponentsService(ISuiteConnectionTesterClient testerClient, ICSWLogger logger)
    {
        _testerClient = testerClient;
        _logger = logger;
    }

    public async Task<ConnectionCheckResult> ExamineAsync(SuiteConnectionSettings connectionSettings, bool testUrl)
    {
        try
        {
            TestConnectionResult result = await _testerClient.TestConnectionAsync(connectionSettings, testUrl);
            // For example, 401 with an accepted version gives SuiteConnectionWrongPassword and Ok,
            // while 200 with a rejected version gives Ok and SuiteConnectionProblem, which
            // summarizes to SuiteConnectionProblem.
            return new ConnectionCheckResult(result.StatusCode.ToSuiteConnectionCode(),
                result.IsAcceptVersion ? ServiceResponseCode.Ok : ServiceResponseCode.SuiteConnectionProblem);
        }
        catch (Exception e)
        {
            _logger.LogDebug($"Connection check - no Suite answers at {connectionSettings.Url}: {e.Message}");
            // A null compatibility marks that no Suite answered. Cancellation and timeout
            // exceptions map to the timeout code, and any other failure maps to not available.
            return new ConnectionCheckResult(e is TaskCanceledException or TimeoutException
                ? ServiceResponseCode.SuiteConnectionTimeout
                : ServiceResponseCode.SuiteConnectionConnectionNotAvailableError, null);
        }
    }
}
