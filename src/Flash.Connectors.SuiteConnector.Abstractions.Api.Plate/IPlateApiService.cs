using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.Plate
{
    /// <summary>
    /// The plates the Suite holds: query, read, create, lock, unlock and set their barcode.
    /// </summary>
    public interface IPlateApiService
    {
        Task<IReadOnlyList<FlashPlateInfo>> GetPlatesAsync(PlateQueryParameter parameter);

        Task<IReadOnlyList<FlashPlateInfo>> GetPlatesAsync(string barcode, PlateQueryParameter parameter);

        Task<FlashPlateInfo> GetPlateUuidAsync(string uuid);

        Task<FlashPlateInfo> PostPlateAsync(FlashPlateInfoParamHelper plate);

        Task<FlashPlateInfo> LockPlateAsync(FlashPlateInfo plateInfo);

        Task<FlashPlateInfo> UnlockPlateAsync(string uuid);

        Task<ServiceResponseCode> SetPlateBarcodeAsync(FlashPlateInfo plateInfo);
    }

    /// <summary>
    /// The filter of a plate query; unset members are left out of the query.
    /// </summary>
    public sealed class PlateQueryParameter
    {
        public string Barcode { get; set; }

        public string Status { get; set; }

        public bool? ShowParameterList { get; set; }

        public bool? ShowPlates { get; set; }

        public bool? ShowResult { get; set; }

        public bool? ShowRunSteps { get; set; }

        public bool? IsProcessing { get; set; }
    }

    /// <summary>
    /// A plate to create in the Suite: the plate as JSON and the user who creates it.
    /// </summary>
    public sealed class FlashPlateInfoParamHelper
    {
        public FlashPlateInfoParamHelper(string jsonPlate, string userName)
        {
            JsonPlate = jsonPlate;
            UserName = userName;
        }

        public string JsonPlate { get; }

        public string UserName { get; }
    }
}
