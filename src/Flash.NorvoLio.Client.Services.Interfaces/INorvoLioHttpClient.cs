using System.Net.Http;
using System.Threading.Tasks;
using Flash.NorvoLio.Client.Dtos;

namespace Flash.NorvoLio.Client.Services.Interfaces
{
    /// <summary>
    /// Calls NorvoLio at https://{Suite host}:{NorvoLio HTTPS port}/.
    /// </summary>
    public interface INorvoLioHttpClient
    {
        /// <summary>
        /// relativeUri is relative to the base address given in the summary above.
        /// </summary>
        Task<NorvoLioResponse<T>> SendGetAsync<T>(string relativeUri);

        Task<NorvoLioResponse<T>> SendPostAsync<T>(string relativeUri, HttpContent content);
    }
}
