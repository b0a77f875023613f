using Flash.DataModel.Service;
using Flash.DataModel.Validators;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// SuiteConnectionSettings.json: the address of the Suite server; the host "simulation" means no server.
    /// </summary>
    public class SuiteConnectionSettings
    {
        private const string SIMULATION_HOST = "simulation";

        public SuiteConnectionSettings()
        {
        }

        /// <summary>
        /// The address https://host:port/instrumentPath, once the validator accepts its parts.
        /// </summary>
        public SuiteConnectionSettings(SuiteConfiguration configuration)
        {
            new SuiteConnectionSettingsValidator().Validate(configuration.Host, configuration.InstrumentPath, configuration.Port);
            Url = $"https://{configuration.Host}:{configuration.Port}/{configuration.InstrumentPath}";
        }

        public string Url { get; set; }

        public bool SimulateMode()
        {
            return Uri.TryCreate(Url, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, SIMULATION_HOST, StringComparison.OrdinalIgnoreCase);
        }

        public SuiteConfiguration ToServicePayload()
        {
            var uri = new Uri(Url);
            return new SuiteConfiguration { Host = uri.Host, Port = uri.Port, InstrumentPath = uri.AbsolutePath.TrimStart('/') };
        }
    }
}
