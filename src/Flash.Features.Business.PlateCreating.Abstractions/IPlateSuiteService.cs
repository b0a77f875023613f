/*
 * Declares the asynchronous operations that exchange FlashPlateInfo with the suite: posting,
 * setting barcodes, trying locks, looking up by barcode and linking an IPlate.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;

namespace Flash.Features.Business.PlateCreating.Abstractions
{
    public interface IPlateSuiteService
    {
        Task<FlashPlateInfo> PostPlateAsync(FlashPlateInfo flashPlateInfo);
        Task SetPlateBarcodeAsync(FlashPlateInfo flashPlateInfo);
        Task<FlashPlateInfo> TryGetPlateLockAsync(FlashPlateInfo plateInfo);
        Task PostPlate(FlashPlateInfo flashPlateInfo);
        /// <summary>
        /// Unlike the other members, this returns its status as a ServiceResponseCode paired with
        /// the plate info in a tuple.
        /// </summary>
        Task<(FlashPlateInfo flashPlateInfo, ServiceResponseCode responseCode)> GetPlateInfoFromSuite(string barcode);
        Task<FlashPlateInfo> TryLinkPlateToSuite(IPlate plate);
    }
}
