using System.Collections.Generic;
using Flash.DataModel.Database.Enums;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Storages.Entities.Bridges;

namespace Flash.Features.LowLevel.AuditTrail.Core;

/// <summary>
/// Queues each audit trail event as a synchronization task (CreateAuditTrail) that the audit trail
/// synchronizer sends to the Suite; the event value is kept in the task's Parameter4, the user in CreatedBy.
/// </summary>
public sealed class AuditTrailService : IAuditTrailService
{
    private readonly IRepositoryBridge _repositoryBridge;

    public AuditTrailService(IRepositoryBridge repositoryBridge)
    {
        _repositoryBridge = repositoryBridge;
    }

    public void AuditPlateScheduleUpdate(IEnumerable<string> plateIds)
    {
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null,
            string.Join(",", plateIds), SynchronizationAuditEnum.PlateScheduleUpdate);
    }

    public void AuditUpdateStarted()
    {
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null, null,
            SynchronizationAuditEnum.UpdateStarted);
    }
}
