/*
 * Maximum character lengths for entity string columns, plus a relative database configuration path
 * and a fixed service login name.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Constants
{
    [ExcludeFromCodeCoverage]
    public static class EntityConfigurationConstants
    {
        /// <summary>
        /// Each value is a character count, and the constant's name gives that count.
        /// </summary>
        public const int NVARCHAR_20 = 20;
        public const int NVARCHAR_255 = 255;
        public const int NVARCHAR_32 = 32;
        public const int NVARCHAR_36 = 36;
        public const int NVARCHAR_64 = 64;
        public const int NVARCHAR_2048 = 2048;
        public const int NVARCHAR_60 = 60;
        public const int NVARCHAR_4096 = 4096;

        public const string DATABASE_PATH = "Config/Database";

        public const string HARDCODED_SERVICE_USER_LOGIN = "DPCRService";
    }
}
