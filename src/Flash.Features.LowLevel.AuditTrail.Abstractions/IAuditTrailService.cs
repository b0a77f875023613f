using System.Collections.Generic;

namespace Flash.Features.LowLevel.AuditTrail.Abstractions;

/// <summary>
/// Records audit trail events; they are queued for the Suite.
/// </summary>
public interface IAuditTrailService
{
    /// <summary>
    /// The run queue changed; <paramref name="plateIds"/> are the uuids of the scheduled plates in their new order.
    /// </summary>
    void AuditPlateScheduleUpdate(IEnumerable<string> plateIds);

    /// <summary>
    /// A software update was started.
    /// </summary>
    void AuditUpdateStarted();
}
