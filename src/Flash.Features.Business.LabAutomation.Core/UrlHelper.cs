/*
 * Builds the suite endpoint addresses by appending fixed paths to the configured suite URL, which
 * is read afresh on each access.
 */
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;

namespace Flash.Features.Business.LabAutomation.Core;

internal class UrlHelper
{
    private readonly ISoftwareSuiteConfiguration _suiteConfiguration;

    public UrlHelper(ISoftwareSuiteConfiguration suiteConfiguration)
    {
        _suiteConfiguration = suiteConfiguration;
    }

    public string NextCommandUrl => $"{CommandUrl}next";
    public string HeartBeatUrl => $"{SuiteUrl}heartbeat";
    public string UnsolicitedEvent => $"{SuiteUrl}robot/unsolicited-event/send";

    private string CommandUrl => $"{SuiteUrl}robot/command/";
    /// <summary>
    /// No separator is inserted, so the configured URL needs a trailing slash. For example, a base
    /// ending in api/ yields api/robot/command/next.
    /// </summary>
    private string SuiteUrl => _suiteConfiguration.Url;

    public string GetCompleteCommandUrl(Guid commandId)
    {
        return $"{CommandUrl}complete/{commandId}";
    }
}
