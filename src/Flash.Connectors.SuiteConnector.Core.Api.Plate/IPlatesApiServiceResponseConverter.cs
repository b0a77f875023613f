/*
 * Declares conversions from raw string HTTP responses of the plate API into FlashPlateInfo
 * results. The plate query gives a read-only list, and the UUID lookup, lock or unlock, and post
 * each give one plate. The list and lock/unlock conversions are asynchronous, and the other two
 * return directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Core.Api.Plate
{
    internal interface IPlatesApiServiceResponseConverter
    {
        Task<IReadOnlyList<FlashPlateInfo>> GetPlatesConvertResultAsync(CommonHttpResponse<string> response);
        FlashPlateInfo GetPlateUuidConvertResult(CommonHttpResponse<string> response);
        Task<FlashPlateInfo> LockUnlockConvertResultAsync(CommonHttpResponse<string> response);
        FlashPlateInfo PostPlateConvertResult(CommonHttpResponse<string> response);
    }
}
