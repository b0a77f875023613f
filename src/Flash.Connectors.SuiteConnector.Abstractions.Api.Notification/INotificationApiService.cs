using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Suite;

namespace Flash.Connectors.SuiteConnector.Abstractions.Api.Notification
{
    /// <summary>
    /// Tells the Suite how a plate's run goes (run-step state, remaining time, errors, image transfer state).
    /// </summary>
    public interface INotificationApiService
    {
        Task<ServiceResponse> SendNotificationAsync(IFlashNotification notification);
    }
}
