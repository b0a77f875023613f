/*
 * Each audit method builds its details, where any, as JSON from an anonymous object and passes
 * them with an audit kind to CreateSynchronizationTask. Events tied to a plate pass its id, the
 * others null. Every method makes exactly one call and returns nothing, so a failure in that call
 * reaches the caller.
 */
using System;
using System.Collections.Generic;
using Flash.DataModel.AuditTrail;
using Flash.DataModel.Database.Enums;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Storages.Entities.Bridges;
using Newtonsoft.Json;

namespace Flash.Features.LowLevel.AuditTrail.Core;

/// <summary>
/// Queues each audit trail event as a synchronization task (CreateAuditTrail) that the audit trail
/// synchronizer sends to the Suite; the event value is kept in the task's Parameter4, the user in CreatedBy.
/// </summary>
public sealed class AuditTrailService : IAuditTrailService
{
    /// <summary>
    /// The only dependency; all audit events go through its CreateSynchronizationTask.
    /// </summary>
    private readonly IRepositoryBridge _repositoryBridge;

    public AuditTrailService(IRepositoryBridge repositoryBridge)
    {
        _repositoryBridge = repositoryBridge;
    }

    public void AuditPlateScheduleUpdate(IEnumerable<string> plateIds)
    {
        // Plate ids are joined by commas without spaces: ids a and b give "a,b"; an empty list
        // gives an empty string.
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null,
            string.Join(",", plateIds), SynchronizationAuditEnum.PlateScheduleUpdate);
    }

    public void AuditUpdateStarted()
    {
        // No value is stored: the audit kind alone records that an update started.
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null, null,
            SynchronizationAuditEnum.UpdateStarted);
    }

    public void AuditCalibration(string moduleName, string before, string after)
    {
        // Before and after stay strings inside the JSON, so a JSON text passed in is escaped, not
        // nested.
        string value = JsonConvert.SerializeObject(new { Module = moduleName, Before = before, After = after });
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null, value,
            SynchronizationAuditEnum.Calibration);
    }

    public void AuditExperimentCanceled(string plateUuid, DateTimeOffset canceledAt)
    {
        // The cancel time is passed as its own argument, not inside the value.
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, plateUuid, -1, null, null,
            SynchronizationAuditEnum.ExperimentCanceled, canceledAt);
    }

    public void AuditThermocyclerUsed(string plateUuid, string runBy, string thermocyclerId, string serialNumber)
    {
        string value = JsonConvert.SerializeObject(new { ThermocyclerId = thermocyclerId, SerialNumber = serialNumber });
        // The named createdBy argument carries who ran the plate; the other optional parameters
        // keep their defaults.
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, plateUuid, -1, null, value,
            SynchronizationAuditEnum.ThermocyclerUsed, createdBy: runBy);
    }

    public void AuditInstrumentError(string plateUuid, string errorCode, string errorName)
    {
        string value = JsonConvert.SerializeObject(new { ErrorCode = errorCode, ErrorName = errorName });
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, plateUuid, -1, null, value,
            SynchronizationAuditEnum.InstrumentError);
    }

    public void AuditDrawer(DrawerButtonSourceAction source, DrawerState drawerState, string drawerName, string performedBy)
    {
        // Enums are written by name through ToString, so the JSON holds member names rather than
        // numbers.
        string value = JsonConvert.SerializeObject(new { Source = source.ToString(), State = drawerState.ToString(), Drawer = drawerName });
        _repositoryBridge.CreateSynchronizationTask(SynchronizationActivityEnum.CreateAuditTrail, null, -1, null, value,
            SynchronizationAuditEnum.Drawer, createdBy: performedBy);
    }
}
