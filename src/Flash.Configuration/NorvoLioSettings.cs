namespace Flash.Configuration
{
    /// <summary>
    /// Where NorvoLio listens: the HTTPS port on the Suite host (appsettings); how long a call to it may take and
    /// how often its health is asked.
    /// </summary>
    public class NorvoLioSettings
    {
        public int HttpsPortNumber { get; set; }

        public int RequestTimeoutInSeconds { get; set; }

        public int StatusUpdaterIntervalInSeconds { get; set; }
    }
}
