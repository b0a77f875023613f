/*
 * Contract for initializing the hand module, faulting it when initialization cannot run, and
 * returning abandoned plates to storage with a response code.
 */
using Flash.Common.ServiceResponse;
using Flash.Module.Hand;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IHandInitializer
{
	IHandModule Module { get; }

	void PerformInitialization();

	void SetInitializationError();

	ServiceResponseCode ReturnAbandonedPlatesToStorage();
}
