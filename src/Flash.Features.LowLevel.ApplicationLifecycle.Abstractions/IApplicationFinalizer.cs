namespace Flash.Features.LowLevel.ApplicationLifecycle.Abstractions
{
    /// <summary>
    /// Stops the workers and shuts the modules down when the host stops.
    /// </summary>
    public interface IApplicationFinalizer
    {
        void RegisterShutdown();
    }
}
