/*
 * Exposes the plate schedule over HTTP. A GET returns the running schedule tasks, and three POST
 * routes move a task down or up, or remove it, by barcode. Each POST route asks the schedule
 * service to make the change, then reads the running list again so the response shows the schedule
 * after the call. Only when the service reports Ok does it also send the running plate ids to the
 * audit trail.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.Business.PlateSchedule.Abstractions;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace Flash.Features.Business.PlateSchedule.WebApi;

[ApiController, Route("api/[controller]"), NorvoLioAuthorization(
 NorvoLioPermission.ViewScheduled
)]
public sealed class ScheduleController : Controller
{
    private readonly IPlateScheduleService _plateScheduleService;
    private readonly IAuditTrailService _auditTrailService;
 
    public ScheduleController(IPlateScheduleService plateScheduleService, IAuditTrailService auditTrailService)
    {
        _plateScheduleService = plateScheduleService;      
        _auditTrailService = auditTrailService;
    }

    [HttpGet]
    public Common.ServiceResponse.ServiceResponse<IEnumerable<ScheduleTask>> GetListOfRunningSchedule()
    {
        var runningTask = _plateScheduleService.GetListOfRunningSchedule();
        return new(Common.ServiceResponse.ServiceResponseCode.Ok, runningTask);
    }

    [HttpPost("move-down/{barcode}")]
    public Common.ServiceResponse.ServiceResponse<IEnumerable<ScheduleTask>> MoveDownSpecificSchedule(string barcode)
    {
        var serviceResponse = _plateScheduleService.MoveDownSpecificSchedule(barcode);
        // The list is read again whatever code the move returned, so a failed move still gets the
        // current schedule back.
        var runningTask = _plateScheduleService.GetListOfRunningSchedule() ;
        SendToAuditTrailService(serviceResponse);
        // The service's own code is passed through with the list, so callers see why a move was
        // refused.
        return new(serviceResponse, runningTask);
       
    }

    [HttpPost("move-up/{barcode}")]
    public Common.ServiceResponse.ServiceResponse<IEnumerable<ScheduleTask>> MoveUpSpecificSchedule(string barcode)
    {
        var serviceResponse = _plateScheduleService.MoveUpSpecificSchedule(barcode);
        var runningTask = _plateScheduleService.GetListOfRunningSchedule();
        SendToAuditTrailService(serviceResponse);
        return new(serviceResponse, runningTask);

    }

    /// <summary>
    /// This route carries its own authorization attribute with the Schedule permission, next to the
    /// class-level ViewScheduled one.
    /// </summary>
    [HttpPost("remove/{barcode}"), NorvoLioAuthorization(NorvoLioPermission.Schedule)]
    public Common.ServiceResponse.ServiceResponse<IEnumerable<ScheduleTask>> RemoveSpecificSchedule(string barcode)
    {
        var serviceResponse = _plateScheduleService.RemoveSpecificSchedule(barcode);
        var runningTask = _plateScheduleService.GetListOfRunningSchedule();
        SendToAuditTrailService(serviceResponse);
        return new(serviceResponse, runningTask);
    }

    /// <summary>
    /// The audit receives every running plate id after the change, not only the barcode acted on,
    /// and non-Ok codes skip auditing entirely.
    /// </summary>
    private void SendToAuditTrailService(Common.ServiceResponse.ServiceResponseCode serviceResponseCode)
    {
        if (serviceResponseCode == Common.ServiceResponse.ServiceResponseCode.Ok)
        {
            var plateId = _plateScheduleService.GetRunningPlateIds().ToList();
            _auditTrailService.AuditPlateScheduleUpdate(plateId);
        }
    }
    
}
