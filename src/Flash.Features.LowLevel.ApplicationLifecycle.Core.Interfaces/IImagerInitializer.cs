/*
 * Contract for initializing the imager module and faulting it when initialization cannot run.
 */
using Flash.Module.Imager;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IImagerInitializer
{
	IImagerModule Module { get; }

	void PerformInitialization();

	void SetInitializationError();
}
