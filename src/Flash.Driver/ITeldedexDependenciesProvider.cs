namespace Flash.Driver
{
    /// <summary>
    ///     What the Teldedex drivers need: the instrument function of the controller boards' bus.
    /// </summary>
    public interface ITeldedexDependenciesProvider
    {
        InstrumentInterface.InstrumentFunction InstrumentFunction { get; }
    }
}
