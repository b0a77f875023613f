/*
 * Reads and changes the Suite's plates. Each call fills an endpoint template through UriService,
 * sends it through the shared Suite client and runs inside SendAsync, which turns a 500 answer
 * into InternalServerErrorException and lets other failures pass as they are. Queries append a
 * query string built from the filled members of the filter, and the single-plate read maps a 404
 * to null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Exceptions;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.DataModel.Suite;
using Newtonsoft.Json;

namespace Flash.Connectors.SuiteConnector.Core.Api.Plate
{
    internal class PlateApiService : IPlateApiService
    {
        private readonly ICommonHttpClient<SuiteApiClient, PlateApiService> _commonHttpClient;
        private readonly UriService _uriService;

        public PlateApiService(ICommonHttpClient<SuiteApiClient, PlateApiService> commonHttpClient, UriService uriService)
        {
            _commonHttpClient = commonHttpClient;
            _uriService = uriService;
        }

        /// <summary>
        /// The filter's own barcode becomes the barcode of the query.
        /// </summary>
        public Task<IReadOnlyList<FlashPlateInfo>> GetPlatesAsync(PlateQueryParameter parameter)
        {
            return GetPlatesAsync(parameter.Barcode, parameter);
        }

        public async Task<IReadOnlyList<FlashPlateInfo>> GetPlatesAsync(string barcode, PlateQueryParameter parameter)
        {
            // Any parameter slot of the template is filled with an empty string, and the query
            // string is appended after the filled path.
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_GET_PLATE_V2, string.Empty) + ToQuery(barcode, parameter);
            var response = await SendAsync(() => _commonHttpClient.SendGetAsync<List<FlashPlateInfo>>(uri));
            return response.Content ?? new List<FlashPlateInfo>();
        }

        /// <summary>
        /// The plate of that uuid; null when the Suite does not know it (404).
        /// </summary>
        public async Task<FlashPlateInfo> GetPlateUuidAsync(string uuid)
        {
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_GET_PLATE_UUID_V2, uuid);
            try
            {
                // SendAsync runs first, but its rewrapped exception keeps status 500, so only a
                // 404 is caught below.
                return (await SendAsync(() => _commonHttpClient.SendGetAsync<FlashPlateInfo>(uri))).Content;
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task<FlashPlateInfo> PostPlateAsync(FlashPlateInfoParamHelper plate)
        {
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_POST_PLATE_V2);
            // The creating user goes in a header, and the plate JSON is sent unchanged as the
            // body.
            var headers = new Dictionary<string, string> { { Constants.USER_NAME_HEADER, plate.UserName } };
            return (await SendAsync(() => _commonHttpClient.SendPostAsync<FlashPlateInfo>(uri, plate.JsonPlate, headers))).Content;
        }

        public async Task<FlashPlateInfo> LockPlateAsync(FlashPlateInfo plateInfo)
        {
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_LOCK_PLATE_V2, plateInfo.Uuid);
            // Locking is a POST with an empty body, and the answer is read as the plate.
            return (await SendAsync(() => _commonHttpClient.SendPostAsync<FlashPlateInfo>(uri, string.Empty))).Content;
        }

        public async Task<FlashPlateInfo> UnlockPlateAsync(string uuid)
        {
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_UNLOCK_PLATE, uuid);
            // Unlocking is a DELETE on the plate's uuid, and the answer is read as the plate.
            return (await SendAsync(() => _commonHttpClient.SendDeleteAsync<FlashPlateInfo>(uri))).Content;
        }

        public async Task<ServiceResponseCode> SetPlateBarcodeAsync(FlashPlateInfo plateInfo)
        {
            string uri = _uriService.CreateUri(SuiteEndpoints.Templates.INSTRUMENT_PLATE_BARCODE, plateInfo.Uuid);
            // Only the barcode is sent, as {"barcode": ...}.
            string content = JsonConvert.SerializeObject(new { barcode = plateInfo.Barcode });
            await SendAsync(() => _commonHttpClient.SendPutAsync(uri, content));
            // Success is returned whenever the PUT completes without throwing; the status of its
            // answer is not read here.
            return ServiceResponseCode.Success;
        }

        /// <summary>
        /// An HttpRequestException with status 500 becomes InternalServerErrorException, which
        /// carries the original as its inner exception and the same status code; any other
        /// exception passes unchanged.
        /// </summary>
        private static async Task<T> SendAsync<T>(System.Func<Task<T>> send)
        {
            try
            {
                return await send();
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.InternalServerError)
            {
                throw new InternalServerErrorException(e.Message, e);
            }
        }

        /// <summary>
        /// For barcode "P 1", ShowPlates true and everything else unset, this gives
        /// ?barcode=P%201&amp;showPlates=true. With nothing set it gives an empty string, so no
        /// bare ? is appended.
        /// </summary>
        private static string ToQuery(string barcode, PlateQueryParameter parameter)
        {
            var query = new Dictionary<string, object>
            {
                { "barcode", barcode },
                { "status", parameter.Status },
                { "showParameterList", parameter.ShowParameterList },
                { "showPlates", parameter.ShowPlates },
                { "showResult", parameter.ShowResult },
                { "showRunSteps", parameter.ShowRunSteps },
                { "isProcessing", parameter.IsProcessing }
            };

            // Nulls and empty strings are dropped. Booleans are written in lower case, because
            // bool.ToString gives True and False, and every value is escaped.
            var pairs = query.Where(p => p.Value is not null and not "")
                .Select(p => $"{p.Key}={System.Uri.EscapeDataString(p.Value is bool b ? (b ? "true" : "false") : p.Value.ToString()!)}")
                .ToList();
            return pairs.Count == 0 ? string.Empty : "?" + string.Join("&", pairs);
        }
    }
}
