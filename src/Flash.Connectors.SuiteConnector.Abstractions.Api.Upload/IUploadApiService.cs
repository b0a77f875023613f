using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Database.Interface;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.Upload
{
    /// <summary>
    /// Sends plate images and support packages to the Suite.
    /// </summary>
    public interface IUploadApiService
    {
        /// <summary>
        /// Returns no response code, unlike the support package upload.
        /// </summary>
        Task UploadImageAsync(IFlashImageToUpload parameter);

        Task<ServiceResponse> UploadSupportPackageAsync(IFlashSupportPckgToUpload parameter);
    }
}
