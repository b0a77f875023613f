namespace Flash.DataModel.Service
{
    /// <summary>
    /// The Suite address as the user gives it: host, port and instrument path (e.g. "instrument/v1/").
    /// </summary>
    public class SuiteConfiguration
    {
        public string Host { get; set; }

        public int? Port { get; set; }

        public string InstrumentPath { get; set; }
    }
}
