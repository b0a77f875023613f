using Talbetra.Flash.Driver;

namespace Flash.Driver
{
    /// <summary>
    ///     The simulated instrument has no instrument function to start or stop: it is always ready.
    /// </summary>
    public class SimulatedInstrumentFunctionLifecycleService : IInstrumentFunctionLifecycleService
    {
        public bool Initialize() => true;

        public void Shutdown()
        {
        }
    }
}
