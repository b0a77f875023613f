using System.Net;
using Flash.Common.ServiceResponse;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core.Extensions;

public static class ConnectionCheckResultExtensions
{
    /// <summary>
    /// Ok only when the Suite answered and is compatible; otherwise the first problem.
    /// </summary>
    public static ServiceResponseCode GetResponseSummarizedCode(this ConnectionCheckResult result)
    {
        return result.IncompatibleSuite is { } compatibility && compatibility != ServiceResponseCode.Ok
            ? compatibility
            : result.SuiteConnection;
    }

    /// <summary>
    /// The connection code of a Suite answer to the connection test.
    /// </summary>
    public static ServiceResponseCode ToSuiteConnectionCode(this HttpStatusCode statusCode)
    {
        return statusCode switch
        {
            >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices => ServiceResponseCode.Ok,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ServiceResponseCode.SuiteConnectionWrongPassword,
            HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => ServiceResponseCode.SuiteConnectionTimeout,
            HttpStatusCode.ServiceUnavailable => ServiceResponseCode.SuiteConnectionConnectionNotAvailableError,
            _ => ServiceResponseCode.SuiteConnectionError
        };
    }
}
