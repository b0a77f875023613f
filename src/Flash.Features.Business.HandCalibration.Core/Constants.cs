/*
 * Log message prefixes that tag entries from manual, automatic and gripper hand calibration.
 */
namespace Flash.Features.Business.HandCalibration.Core
{
    internal class Constants
    {
        public const string MANU_LOG_PREFIX = "Manual hand calibration:";
        public const string AUTO_LOG_PREFIX = "Automatic hand calibration:";
        public const string GRIP_LOG_PREFIX = "Gripper calibration:";
    }
}
