/*
 * Contract for initializing each drawer module on its own call, faulting all drawers at once, and
 * updating the drawer lights.
 */
using Flash.Module.Drawer;

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IDrawerInitializer
{
	IDrawerModule[] Modules { get; }

	void PerformInitialization(IDrawerModule drawer);

	void SetInitializationError();

	void UpdateDrawerLight();
}
