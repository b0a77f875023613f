using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Operator.FirmwareCompatibility
{
    /// <summary>
    /// The simulated instrument has no boards: there is no firmware to record, update or downgrade.
    /// </summary>
    public class SimulatedFirmwareUpdater : IFirmwareUpdater, IFirmwareUpdateInfoService
    {
        public Task<FirmwareUpdateResult> UpdateFirmwareIfNecessary() =>
            Task.FromResult(new FirmwareUpdateResult(ServiceResponseCode.Success, 0));

        public Task SaveFirmwareInfoOnDevicesForFirmwareUpdateOrDowngrade() => Task.CompletedTask;
    }
}
