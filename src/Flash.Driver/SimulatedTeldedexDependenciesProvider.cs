namespace Flash.Driver
{
    /// <summary>
    ///     The simulated instrument has no Teldedex controller boards, so no instrument function.
    /// </summary>
    public class SimulatedTeldedexDependenciesProvider : ITeldedexDependenciesProvider
    {
        public InstrumentInterface.InstrumentFunction InstrumentFunction => null;
    }
}
