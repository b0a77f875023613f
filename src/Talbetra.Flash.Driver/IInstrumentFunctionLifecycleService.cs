namespace Talbetra.Flash.Driver;

/// <summary>
///     Represents the manager of the lifecycle of an instrument function.
/// </summary>
public interface IInstrumentFunctionLifecycleService
{
    /// <summary>
    ///     Initializes the instrument function.
    /// </summary>
    /// <returns>
    ///     <see langword="true" /> if initialization is successful;
    ///     <see langword="false" /> if initialization failed.
    /// </returns>
    bool Initialize();

    /// <summary>
    ///     Performs the shutdown operation. During shutdown,
    ///     resources will be released.
    /// </summary>
    void Shutdown();
}
