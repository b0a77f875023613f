using Flash.Configuration;

namespace Flash.Features.Business.SystemSettingsManager.Abstractions
{
    public interface ISystemSettingsReader
    {
        /// <summary>
        /// The instrument's system settings (SystemSettings.json).
        /// </summary>
        SystemSettings GetSettings();
    }
}
