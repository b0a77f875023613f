using System.ComponentModel;

namespace Flash.Configuration.Extensions
{
    public static class GlobalConstants
    {
        /// <summary>
        /// The instrument's services as the system's service manager knows them (the description is the unit name).
        /// </summary>
        public enum FlashServices
        {
            [Description("flash")]
            FlashService
        }
    }
}
