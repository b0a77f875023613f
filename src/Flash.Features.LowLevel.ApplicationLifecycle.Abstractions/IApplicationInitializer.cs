namespace Flash.Features.LowLevel.ApplicationLifecycle.Abstractions
{
    /// <summary>
    /// What the start does once the host runs: initializes the instrument's modules and starts the workers.
    /// </summary>
    public interface IApplicationInitializer
    {
        Task InitializeAsync();
    }
}
