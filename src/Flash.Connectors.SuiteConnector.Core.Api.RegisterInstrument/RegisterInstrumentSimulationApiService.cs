/*
 * Reports every registration as successful without contacting the Suite, so callers can run with
 * no server.
 */
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument;

namespace Flash.Connectors.SuiteConnector.Core.Api.RegisterInstrument;

internal class RegisterInstrumentSimulationApiService : IRegisterInstrumentApiService
{
    public async Task<bool> RegisterInstrumentAsync(RegisterInstrumentRequest param)
    {
        return true;
    }
}
