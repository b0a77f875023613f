using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Operator.FirmwareCompatibility
{
    /// <summary>
    /// Brings the firmware of the instrument's boards to the versions this software ships with.
    /// </summary>
    public interface IFirmwareUpdater
    {
        Task<FirmwareUpdateResult> UpdateFirmwareIfNecessary();
    }

    /// <summary>
    /// Records, before the update check, which devices need a firmware update or downgrade.
    /// </summary>
    public interface IFirmwareUpdateInfoService
    {
        Task SaveFirmwareInfoOnDevicesForFirmwareUpdateOrDowngrade();
    }

    public class FirmwareUpdateResult
    {
        public FirmwareUpdateResult(ServiceResponseCode response, int numberOfUpdatedDevices)
        {
            Response = response;
            NumberOfUpdatedDevices = numberOfUpdatedDevices;
        }

        public ServiceResponseCode Response { get; }

        public int NumberOfUpdatedDevices { get; }
    }
}
