using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions
{
    /// <summary>
    /// Exchange of the primer/roller's roller: start (home, then open the pressure arm), move the roller to the back,
    /// bring it back to the front, and finish (home the module).
    /// </summary>
    public interface IExchangeRollerService
    {
        Task<ServiceResponseCode> StartExchangeRollerProcessAsync();

        Task<ServiceResponseCode> MoveRollerToBackAsync();

        Task<ServiceResponseCode> MoveRollerBackToFrontAsync();

        ServiceResponseCode HomePrimerModule();
    }
}
