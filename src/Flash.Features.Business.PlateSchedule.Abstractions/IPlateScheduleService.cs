using System.Collections.Generic;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.PlateSchedule.Abstractions;

/// <summary>
/// The run queue: the plates scheduled to run, in their priority order, and changes to that order.
/// </summary>
public interface IPlateScheduleService
{
    IEnumerable<ScheduleTask> GetListOfRunningSchedule();

    ServiceResponseCode MoveUpSpecificSchedule(string barcode);

    ServiceResponseCode MoveDownSpecificSchedule(string barcode);

    ServiceResponseCode RemoveSpecificSchedule(string barcode);

    /// <summary>
    /// The uuids of the scheduled plates, in their priority order.
    /// </summary>
    IEnumerable<string> GetRunningPlateIds();
}
