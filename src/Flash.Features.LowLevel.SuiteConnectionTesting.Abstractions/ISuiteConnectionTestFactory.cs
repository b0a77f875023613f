using Flash.DataModel.Service;
using Flash.DataModel.Suite;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

/// <summary>
/// Makes the connection test of a Suite address: the connected address is tested as the instrument talks to it,
/// a new one only for whether a Suite answers there.
/// </summary>
public interface ISuiteConnectionTestFactory
{
    ISuiteEndpointTestService CreateSuiteTestService(SuiteConnectionSettings connectionSettingsToCheck);

    ISuiteEndpointTestService CreateCurrentSuiteTestService();

    ISuiteEndpointTestService CreateSuiteTestService(SuiteConfiguration suiteConfigurationToCheck);
}
