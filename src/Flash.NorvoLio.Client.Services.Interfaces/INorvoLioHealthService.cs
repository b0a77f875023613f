/*
 * Fetches the master's health answer as a HealthResponse.
 */
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos.HealthStatus;

namespace Flash.NorvoLio.Client.Services.Interfaces
{
    public interface INorvoLioHealthService
    {
        Task<HealthResponse> GetAsync();
    }
}
