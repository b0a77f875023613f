/*
 * Contract for initializing each thermocycler module on its own call and faulting all of them
 * together.
 */
using Flash.Module.Thermocycler;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IThermoCyclerInitializer
{
	ITCModule[] Modules { get; }

	void PerformInitialization(ITCModule cycler);

	void SetInitializationError();
}
