using System.Threading.Tasks;

namespace Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;

/// <summary>
/// Trusts the certificate NorvoLio presents on the Suite host, so that its HTTPS calls pass validation.
/// </summary>
public interface ITrustCertificateService
{
    /// <returns>whether NorvoLio's certificate is trusted now</returns>
    Task<bool> UpdateStoreAsync();
}
