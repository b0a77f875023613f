using Flash.Configuration;

namespace Flash.Common.Configuration
{
    /// <summary>
    /// The instrument-wide settings (SystemSettings.json) for code that has no service at hand; the start sets them.
    /// </summary>
    public static class ConfigurationHolder
    {
        public static SystemSettings Configuration { get; set; } = new();

        public static RuntimeMode RuntimeMode => Configuration.RuntimeMode;
    }
}
