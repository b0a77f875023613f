/*
 * Declares one conversion that turns a raw string HTTP response from the notification API into a
 * ServiceResponse.
 */
using Flash.Common.ServiceResponse;
using Flash.Connectors.SuiteConnector.Core.Client;

namespace Flash.Connectors.SuiteConnector.Core.Api.Notification
{
    internal interface INotificationApiServiceResponseConverter
    {
        ServiceResponse ConvertResult(CommonHttpResponse<string> response);
    }
}
