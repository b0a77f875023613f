/*
 * Contract for initializing the barcode scanner; it exposes no module and no fault setter.
 */
namespace Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;

public interface IBarcodeScannerInitializer
{
	void PerformInitialization();
}
