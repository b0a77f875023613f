/*
 * Contract for initializing the primer roller module and faulting it when initialization cannot
 * run.
 */
using Flash.Module.PrimerRoller;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IPrimerRollerInitializer
{
	IPrimerRollerModule Module { get; }

	void PerformInitialization();

	void SetInitializationError();
}
