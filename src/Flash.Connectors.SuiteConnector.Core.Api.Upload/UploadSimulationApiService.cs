/*
 * Simulation path. Image uploads do nothing, and support package uploads return SimulationResponse
 * instead of Success, so callers can tell no data was sent.
 */
using Flash.Connectors.SuiteConnector.Abstractions.Api.Upload;
using Flash.DataModel.Database.Interface;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Connectors.SuiteConnector.Core.Api.Upload;

internal class UploadSimulationApiService : IUploadApiService
{
    public async Task UploadImageAsync(IFlashImageToUpload parameter)
    {
    }

    public async Task<ServiceResponse> UploadSupportPackageAsync(IFlashSupportPckgToUpload parameter)
    {
        return new ServiceResponse(ServiceResponseCode.SimulationResponse);
    }
}
