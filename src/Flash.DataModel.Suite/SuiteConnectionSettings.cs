namespace Flash.DataModel.Suite
{
    /// <summary>
    /// SuiteConnectionSettings.json: the address of the Suite server; the host "simulation" means no server.
    /// </summary>
    public class SuiteConnectionSettings
    {
        private const string SIMULATION_HOST = "simulation";

        public string Url { get; set; }

        public bool SimulateMode()
        {
            return Uri.TryCreate(Url, UriKind.Absolute, out var uri)
                && string.Equals(uri.Host, SIMULATION_HOST, StringComparison.OrdinalIgnoreCase);
        }
    }
}
