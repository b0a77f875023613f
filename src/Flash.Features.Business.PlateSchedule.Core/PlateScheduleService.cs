/*
 * Builds the schedule view from the task sequencer's plates: those with plate info that report
 * running, ordered by ascending priority value, returned as ScheduleTask snapshots or as uuids.
 * Move and remove first check that the sequencer knows the barcode, logging a warning and
 * returning PlateNotFoundError otherwise. The priority change or abort itself is left to the
 * sequencer.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.PlateSchedule.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateSchedule.Core;

/// <summary>
/// The run queue over the task sequencer's plates: the plates it runs (queued or running) by priority;
/// moving a plate changes its priority, removing it aborts its run.
/// </summary>
public sealed class PlateScheduleService : IPlateScheduleService
{
    private readonly ITaskSequencer _taskSequencer;
    private readonly ICSWLogger _logger;

    public PlateScheduleService(ITaskSequencer taskSequencer, ICSWLogger logger)
    {
        _taskSequencer = taskSequencer;
        _logger = logger;
    }

    public IEnumerable<ScheduleTask> GetListOfRunningSchedule()
    {
        // ToList takes a snapshot, so later changes in the sequencer do not change the returned
        // list.
        return GetRunningPlates().Select(plate => new ScheduleTask
        {
            Barcode = plate.PlateInfo.Barcode,
            Uuid = plate.PlateInfo.Uuid,
            Priority = plate.PlateInfo.Priority,
            State = plate.ExecutionState,
            RunBy = plate.RunBy,
            RemainingTime = plate.PlateRemainTime
        }).ToList();
    }

    public ServiceResponseCode MoveUpSpecificSchedule(string barcode)
    {
        // The sequencer's response code is passed through unchanged.
        return IsKnown(barcode) ? _taskSequencer.IncreasePriority(barcode) : ServiceResponseCode.PlateNotFoundError;
    }

    public ServiceResponseCode MoveDownSpecificSchedule(string barcode)
    {
        return IsKnown(barcode) ? _taskSequencer.DecreasePriority(barcode) : ServiceResponseCode.PlateNotFoundError;
    }

    public ServiceResponseCode RemoveSpecificSchedule(string barcode)
    {
        if (!IsKnown(barcode))
        {
            return ServiceResponseCode.PlateNotFoundError;
        }

        // The abort's outcome is not checked; Ok is returned once the barcode is known.
        _taskSequencer.AbortRunningPlate(barcode);
        return ServiceResponseCode.Ok;
    }

    public IEnumerable<string> GetRunningPlateIds()
    {
        return GetRunningPlates().Select(plate => plate.PlateInfo.Uuid).ToList();
    }

    private IEnumerable<IPlate> GetRunningPlates()
    {
        // Null plates and plates without PlateInfo are skipped before Priority is read. A lower
        // value comes first, so priorities 3, 1, 2 are listed as 1, 2, 3.
        return _taskSequencer.GetAllPlates()
            .Where(plate => plate?.PlateInfo != null && plate.IsRunning())
            .OrderBy(plate => plate.PlateInfo.Priority);
    }

    private bool IsKnown(string barcode)
    {
        // This check does not apply the running filter of GetRunningPlates, so a known plate that
        // is not in the schedule still reaches the sequencer.
        if (_taskSequencer.GetPlate(barcode) != null)
        {
            return true;
        }

        _logger.LogWarn($"Schedule: no plate with barcode {barcode}.");
        return false;
    }
}
