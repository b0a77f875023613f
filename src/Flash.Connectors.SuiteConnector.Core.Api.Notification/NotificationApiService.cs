/*
 * Sends a plate's notification to the Suite. The address is filled with the current Suite address
 * and the plate's uuid, the whole notification is serialized to JSON as the body, and the answer's
 * status is reduced to a service response code.
 */
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Notification;
using Flash.Connectors.SuiteConnector.Core.Client;
using Flash.DataModel.Suite;
using Newtonsoft.Json;

namespace Flash.Connectors.SuiteConnector.Core.Api.Notification
{
    /// <summary>
    /// POST {Url}plate/{uuid}/notification: the notification as JSON.
    /// </summary>
    internal class NotificationApiService : INotificationApiService
    {
        private readonly ICommonHttpClient<SuiteApiClient, NotificationApiService> _commonHttpClient;
        private readonly UriService _uriService;

        public NotificationApiService(ICommonHttpClient<SuiteApiClient, NotificationApiService> commonHttpClient, UriService uriService)
        {
            _commonHttpClient = commonHttpClient;
            _uriService = uriService;
        }

        public async Task<ServiceResponse> SendNotificationAsync(IFlashNotification notification)
        {
            // UriService escapes the uuid, so a character such as a slash cannot split the path.
            string uri = _uriService.CreateUri("{0}plate/{1}/notification", notification.Uuid);
            var response = await _commonHttpClient.SendPostAsync<string>(uri, JsonConvert.SerializeObject(notification));
            // Any non-success status maps to SuiteConnectionError; the Suite's reason is not kept.
            return new ServiceResponse(response.IsSuccessStatusCode ? ServiceResponseCode.Success : ServiceResponseCode.SuiteConnectionError);
        }
    }
}
