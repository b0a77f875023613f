/*
 * Picks the endpoint test implementation by comparing the settings' Url with the currently
 * configured suite Url. A different Url gets a NewSuiteEndpointTestService that uses only the
 * component examiner. The current Url gets a CurrentSuiteEndpointTestService that also uses the
 * test connection service, the NorvoLio status and the logger. The other two overloads build or
 * fetch settings and then go through this same comparison.
 */
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.TestServices;
using Flash.Connectors.SuiteConnector.Abstractions.Api.TestConnection;
using Flash.DataModel.Service;
using Flash.DataModel.Suite;
using Flash.NorvoLio.Client.Helpers;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Core;

internal class SuiteConnectionTestFactory : ISuiteConnectionTestFactory
{
    
    private readonly ISoftwareSuiteConfiguration _suiteCurrentConfiguration;
    private readonly IExamineConnectionComponentsService _examineConnection;
    private readonly ITestConnectionService _testConnectionService;
    private readonly INorvoLioStatus _norvoLioStatus;
    private readonly ICSWLogger _logger;

    public SuiteConnectionTestFactory(ISoftwareSuiteConfiguration suiteCurrentConfiguration,
                                      IExamineConnectionComponentsService examineConnection,
                                      ITestConnectionService testConnectionService,
                                      INorvoLioStatus norvoLioStatus,
                                      ICSWLogger logger)
    {
        _suiteCurrentConfiguration = suiteCurrentConfiguration;
        _testConnectionService = testConnectionService;
        _examineConnection = examineConnection;
        _norvoLioStatus = norvoLioStatus;
        _logger = logger;
    }
    
    public ISuiteEndpointTestService CreateSuiteTestService(SuiteConnectionSettings connectionSettingsToCheck)
    {
        // The worker passes the configuration's own ConnectionSetting, so it gets the
        // current-suite variant whenever that setting's Url equals the configured Url.
        ISuiteEndpointTestService result = connectionSettingsToCheck.Url != _suiteCurrentConfiguration.Url 
            ? new NewSuiteEndpointTestService(connectionSettingsToCheck, _examineConnection) 
            : new CurrentSuiteEndpointTestService(connectionSettingsToCheck, _examineConnection, _testConnectionService, _norvoLioStatus, _logger);

        return result;
    }


    /// <summary>
    /// Shorthand for testing the settings that are configured right now.
    /// </summary>
    public ISuiteEndpointTestService CreateCurrentSuiteTestService()
    {
        return CreateSuiteTestService(_suiteCurrentConfiguration.ConnectionSetting);
    }

    /// <summary>
    /// Wraps a SuiteConfiguration in new connection settings so that candidate configurations are
    /// checked with the same Url comparison.
    /// </summary>
    public ISuiteEndpointTestService CreateSuiteTestService(SuiteConfiguration suiteConfigurationToCheck)
    {
        var connectionSettingsToCheck = new SuiteConnectionSettings(suiteConfigurationToCheck);
        return CreateSuiteTestService(connectionSettingsToCheck);
    }

}
