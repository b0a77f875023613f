using Flash.Common.ServiceResponse;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions.Models;

/// <summary>
/// The outcome of a Suite connection test, per part.
/// </summary>
public sealed class ConnectionCheckResult
{
    public ConnectionCheckResult(ServiceResponseCode suiteConnection, ServiceResponseCode? incompatibleSuite)
    {
        SuiteConnection = suiteConnection;
        IncompatibleSuite = incompatibleSuite;
    }

    /// <summary>
    /// Ok when the Suite answered the test; otherwise why not.
    /// </summary>
    public ServiceResponseCode SuiteConnection { get; }

    /// <summary>
    /// Ok when the Suite speaks the instrument's version, SuiteConnectionProblem when not, null when no Suite answered.
    /// </summary>
    public ServiceResponseCode? IncompatibleSuite { get; }
}
