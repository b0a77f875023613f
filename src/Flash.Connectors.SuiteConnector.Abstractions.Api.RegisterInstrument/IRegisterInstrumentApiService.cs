/*
 * Declares the registration call and its request, which carries the instrument's name, serial
 * number, control-software version, type and instrument version, each set only at creation through
 * init-only properties.
 */
using System.Threading.Tasks;
using Flash.Common.Instrument;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.RegisterInstrument
{
    /// <summary>
    /// Makes the instrument known to the Suite.
    /// </summary>
    public interface IRegisterInstrumentApiService
    {
        Task<bool> RegisterInstrumentAsync(RegisterInstrumentRequest param);
    }

    public sealed class RegisterInstrumentRequest
    {
        public string DeviceName { get; init; }

        public string SerialNumber { get; init; }

        public string ControlSoftwareVersion { get; init; }

        public InstrumentType InstrumentType { get; init; }

        public string InstrumentVersion { get; init; }
    }
}
