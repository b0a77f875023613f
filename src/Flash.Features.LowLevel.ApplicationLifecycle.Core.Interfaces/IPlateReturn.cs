/*
 * Contract for returning plates to storage, with the outcome given as a response code.
 */
using Flash.Common.ServiceResponse;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IPlateReturn
{
	ServiceResponseCode ReturnPlatesToStorage();
}
