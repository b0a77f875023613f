namespace Flash.Configuration
{
    /// <summary>
    /// Where NorvoLio listens: the HTTPS port on the Suite host (appsettings).
    /// </summary>
    public class NorvoLioSettings
    {
        public int HttpsPortNumber { get; set; }
    }
}
