namespace Flash.Features.Business.PlateProcessing.Abstractions;

/// <summary>
/// Initializer to start worker which do normal operation.
/// </summary>
public interface INormalOperatorInitializer
{
    /// <summary>
    /// Start normal operator background worker. It should be called from the caller once all the dependent services are ready.
    /// </summary>
    void StartWorker();
    /// <summary>
    /// Queue scan all barcodes on initialization. This will be processed by background worker when it starts processing.
    /// This should be called when caller finishes initial scanning and want to start BT operation.
    /// </summary>
    void QueueScanAllBarcodesOnInitialization();
}
