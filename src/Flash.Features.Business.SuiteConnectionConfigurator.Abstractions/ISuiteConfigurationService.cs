using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Service;

namespace Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;

/// <summary>
/// Reads and saves the Suite address; the host "simulation" turns the Suite simulation on, any other turns it off.
/// </summary>
public interface ISuiteConfigurationService
{
  Task<ServiceResponse> Save(SuiteConfiguration configuration);

  SuiteConfiguration Read();
}
