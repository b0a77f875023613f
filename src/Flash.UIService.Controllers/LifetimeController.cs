/*
 * Serves lifetime and simulation-support endpoints to callers with the SettingsAccess permission.
 * It offers a count of queued tasks, a simulation-mode check, and a reset of a plate's state in
 * the task sequencer. The reset works only in simulation mode, and it looks up the plate by UUID
 * to get the barcode it passes to the sequencer.
 */
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Storages.Entities.Repositories.Interfaces;
using Flash.Common.ServiceResponse;
using Microsoft.AspNetCore.Mvc;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using ControllerBase = Flash.Common.ControllerBase.ControllerBase;

namespace Flash.UIService.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [NorvoLioAuthorization(NorvoLioPermission.SettingsAccess)]
    public sealed class LifetimeController : ControllerBase
    {
        private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
        private readonly IFlashTaskRepository _flashTaskRepository;
        private readonly ISoftwareSuiteConfiguration _softwareSuiteConfiguration;
        private readonly ITaskSequencer _taskSequencer;

        public LifetimeController(
            ISoftwareSuiteConfiguration softwareSuiteConfiguration,
            IFlashPlateInfoRepository flashPlateInfoRepository,
            ITaskSequencer taskSequencer,
            ICSWLogger logger,
            IFlashTaskRepository flashTaskRepository
        )
            : base(logger)
        {
            _flashPlateInfoRepository = flashPlateInfoRepository;
            _softwareSuiteConfiguration = softwareSuiteConfiguration;
            _taskSequencer = taskSequencer;
            _flashTaskRepository = flashTaskRepository;
        }

        [HttpGet("pending-tasks/count")]
        public ServiceResponse<int> GetPendingTasksCount()
        {
            // Counts every queued task, fetched without its audit trail; the count is zero when
            // the queue is empty.
            var count = _flashTaskRepository.GetAllQueuedTasksWithoutAuditTrail().Count();
            return new ServiceResponse<int>(ServiceResponseCode.Success, count);
        }
        [HttpGet("issimulation")]
        public ServiceResponse<string> IsRunningOnSimulation()
        {
            // The mode is carried only in the response code, Success when simulating and NotFound
            // otherwise, with the code's name as the body text.
            var responseCode = _softwareSuiteConfiguration.SimulationMode
                ? ServiceResponseCode.Success
                : ServiceResponseCode.NotFound;
            return new ServiceResponse<string>(responseCode, responseCode.ToString());
        }
        [HttpPost("reset/{plateId}")]
        public ServiceResponse<string> ResetStateSequence(string plateId)
        {
            // Outside simulation the endpoint answers as if it did not exist, and the plate is
            // never looked up.
            if (!_softwareSuiteConfiguration.SimulationMode)
            {
                return new ServiceResponse<string>(ServiceResponseCode.NotFound, ServiceResponseCode.NotFound.ToString());
            }
            Logger.LogDebug("Calling Reset State Sequence "+plateId);
            var info = _flashPlateInfoRepository.GetPlateInfoByUuid(plateId);
            // An unknown UUID and a plate without a barcode both give NotFound, since the
            // sequencer reset needs the barcode.
            if (info?.Barcode == null)
            {
                return new ServiceResponse<string>(ServiceResponseCode.NotFound, ServiceResponseCode.NotFound.ToString());
            }
            
            // Success is returned once the reset is requested; nothing from the sequencer is
            // checked.
            _taskSequencer.ResetPlateState(info.Barcode);
            return new ServiceResponse<string>(ServiceResponseCode.Success, ServiceResponseCode.Success.ToString());
        }
    }
}
