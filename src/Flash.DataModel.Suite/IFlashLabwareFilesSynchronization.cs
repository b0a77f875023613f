using System;

namespace Flash.DataModel.Suite
{
    /// <summary>
    /// Synchronization task: Updates the labware files from Suite.
    /// </summary>
    public interface IFlashLabwareFilesSynchronization : IFlashTaskParam, IDisposable
    {
    }
}
