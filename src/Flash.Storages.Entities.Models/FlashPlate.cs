/*
 * Stores a plate on an instrument with its barcode and uuid, linked to its plate tasks and to the
 * synchronization tasks that reference it.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FlashPlate
{
    public virtual ICollection<FlashPlateTask> PlateTasks { get; set; }
    public virtual ICollection<SynchronizationTask> SynchronizationTasks { get; set; }
    public int Id { get; set; }
    public string InstrumentId { get; set; }
    public string PlateBarcode { get; set; }
    public string PlateUuid { get; set; }
}
