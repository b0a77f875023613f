using System;
using System.Collections.Generic;
using Flash.DataModel.AuditTrail;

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

    /// <summary>
    /// A module was calibrated: its settings or output before and after.
    /// </summary>
    void AuditCalibration(string moduleName, string before, string after);

    /// <summary>
    /// A plate's experiment was canceled (aborted).
    /// </summary>
    void AuditExperimentCanceled(string plateUuid, DateTimeOffset canceledAt);

    /// <summary>
    /// A thermocycler (its ID and serial number) was used for a plate's run.
    /// </summary>
    void AuditThermocyclerUsed(string plateUuid, string runBy, string thermocyclerId, string serialNumber);

    /// <summary>
    /// A plate's run ended in an instrument error.
    /// </summary>
    void AuditInstrumentError(string plateUuid, string errorCode, string errorName);

    /// <summary>
    /// A drawer was moved (from the UI or the instrument's button).
    /// </summary>
    void AuditDrawer(DrawerButtonSourceAction source, DrawerState drawerState, string drawerName, string performedBy);
}
