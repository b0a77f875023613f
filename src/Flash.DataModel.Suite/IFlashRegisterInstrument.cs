using System;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Synchronization task: Registers the instrument in Suite.
    /// </summary>
    public interface IFlashRegisterInstrument : IFlashTaskParam, IDisposable
    {
    }
}
