/*
 * Process-wide one-way flag: once set it stays true; volatile makes a set on one thread visible to
 * reads on others.
 */
namespace Flash.Features.LowLevel.ApplicationLifecycle.Abstractions
{
    /// <summary>
    /// Whether the application's shutdown has started.
    /// </summary>
    public static class ShutdownStatus
    {
        private static volatile bool _isShutdownStarted;

        public static bool IsShutdownStarted => _isShutdownStarted;

        public static void SetShutdownStarted()
        {
            _isShutdownStarted = true;
        }
    }
}
