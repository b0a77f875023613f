/*
 * Handles a run-experiment request: it resolves the drawer named in the payload and checks that
 * the drawer is externally booked. It then finds the plate stored at the requested slot and checks
 * that plate's run state, type and barcode against the plate record fetched from Suite. Every
 * failed check returns an ExperimentAbortedAcknowledge whose JSON body names an abort reason. A
 * plate without a Uuid is first linked to the requested plate id through a scoped plate service,
 * and a plate whose Uuid matches is started directly. Starting needs enough free disk space and
 * then hands the barcode to the task sequencer.
 */
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.DataModel.Suite;
using Flash.Features.Business.LabAutomation.Abstractions.Commands;
using Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment;
using Flash.Features.Business.LabAutomation.Core.Enums;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.Drawer;
using Flash.Utils.Serialization.Json;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.DataModel.EventArguments;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Storages.PlateStore.Abstractions;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using payload = Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment.RunExperimentCommandPayload;
using acknowledge = Flash.Features.Business.LabAutomation.Abstractions.Commands.RunExperiment.RunExperimentProcessingStartedAcknowledge;

namespace Flash.Features.Business.LabAutomation.Core.CommandHandlers;

/// <summary>
/// Answers each request with an acknowledge: the processing-started one when the plate is started
/// or is already running, and ExperimentAbortedAcknowledge otherwise.
/// </summary>
public sealed class RunExperimentCommandHandler : IMessageWithResponseHandler<payload, AcknowledgeBase>
{
    /// <summary>
    /// Drawer modules are taken once from hardware info at construction and searched by name on
    /// every request.
    /// </summary>
    private readonly IDrawerModule[] _drawers;

    private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;

    private readonly IResourcesAvailabilityChecker _resourceAvailability;

    private readonly IServiceScopeFactory _serviceScopeFactory;

    private readonly IPlateApiService _plateApiService;

    private readonly ITaskSequencer _taskSequencer;

    private readonly IJsonConverter _jsonConverter;

    private readonly ICSWLogger _logger;

    /// <summary>
    /// Request type of the current call. Handle sets it first, and every log prefix in the helper
    /// methods reads it, so it must be assigned before those helpers run.
    /// </summary>
    private string _commandType = string.Empty;

    public RunExperimentCommandHandler(
        IFlashPlateInfoRepository flashPlateInfoRepository,
        IResourcesAvailabilityChecker resourceAvailability,
        IServiceScopeFactory serviceScopeFactory,
        IPlateApiService plateApiService,
        ITaskSequencer taskSequencer,
        IJsonConverter jsonConverter,
        IHardwareInfo hardwareInfo,
        ICSWLogger logger
    )
    {
        _flashPlateInfoRepository = flashPlateInfoRepository;
        _resourceAvailability = resourceAvailability;
        _serviceScopeFactory = serviceScopeFactory;
        _plateApiService = plateApiService;
        _taskSequencer = taskSequencer;
        _jsonConverter = jsonConverter;
        _logger = logger;
        _drawers = hardwareInfo.DrawerModules;
    }

    public async Task<AcknowledgeBase> Handle(payload request, CancellationToken cancellationToken)
    {
        _commandType = request.Type;
        // Item2 is non-null exactly when a check failed, and Item1 is then null for a drawer
        // failure or a missing plate, so the plate is used only once the check below has passed.
        var plateVerificationResult = await VerifyPlateCanBeRun(request);
        var plate = plateVerificationResult.Item1;
        var acknowledgeOnFail = plateVerificationResult.Item2;
        if (acknowledgeOnFail is not null)
        {
            return acknowledgeOnFail;
        }

        // A plate that is already running or repeating is not restarted, yet the caller still
        // receives the started acknowledge.
        if (plate.PlateStatus is PlateState.InProgress or PlateState.Repeating)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Plate already in progress.");
            return new acknowledge();
        }

        // No local Uuid means the plate has not been linked yet, so it is linked to the requested
        // plate id before it runs.
        if (string.IsNullOrWhiteSpace(plate.Uuid))
        {
            // The scope owns the resolved IPlateService and disposes it when the block ends, after
            // the awaited link call has finished.
            using var scope = _serviceScopeFactory.CreateScope();
            var plateService = scope.ServiceProvider.GetRequiredService<IPlateService>();
            var response = await plateService.LinkPlateAsync(new PlateInfoRequest
            {
                Barcode = plate.Barcode,
                PlateUuid = request.PlateId.ToString()
            });

            // WarningResuming counts as a successful link, the same as Success; any other code
            // aborts with ISSUE_WITH_LINKING_PLATE.
            if (response.Code is ServiceResponseCode.Success or ServiceResponseCode.WarningResuming)
            {
                return RunPlate(plate);
            }
            else
            {
                _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Problem with linking plate.");
                var serializedEventDataExperimentAbortedIssueWithPlate =
                    _jsonConverter.SerializeObject(
                        new
                        {
                            AbortReason = nameof(ExperimentAbortReasonEnum.ISSUE_WITH_LINKING_PLATE)
                        });

                return new ExperimentAbortedAcknowledge(
                    serializedEventDataExperimentAbortedIssueWithPlate);
            }
        }
        else if (plate.Uuid == request.PlateId.ToString())
        {
            // The plate is already linked to the requested id, so it runs without relinking.
            return RunPlate(plate);
        }
        else
        {
            // The plate at the slot is linked to a different id than the one requested, so nothing
            // is run.
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Try to run wrong plate.");
            var serializedEventDataExperimentAbortedUnknownIssue =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.UNKNOWN_ISSUE)
                    });
            return new ExperimentAbortedAcknowledge(
                serializedEventDataExperimentAbortedUnknownIssue);
        }
    }

    /// <summary>
    /// Runs the checks in a fixed order and stops at the first failure: the drawer exists, the
    /// drawer is externally booked, a plate with a barcode is at the slot, the plate is runnable,
    /// the Suite type matches, and the Suite barcode matches. Returns (plate, null) only when all
    /// of them pass.
    /// </summary>
    private async Task<(FlashPlateInfo, AcknowledgeBase?)> VerifyPlateCanBeRun(payload request)
    {
        var drawer = DrawerHelper.GetDrawerModule(request.DrawerName, _drawers);
        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)}: SlotId {request?.SlotId}, DrawerName {request?.DrawerName}, PlateId {request?.PlateId}");

        if (drawer is null)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} OpenDrawer null");
            var serializedEventDataDrawerNotBooked =
                _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = request?.DrawerName,
                        AbortReason = nameof(ExperimentAbortReasonEnum.INVALID_MODULE_ID)
                    });
            return (null, new ExperimentAbortedAcknowledge(serializedEventDataDrawerNotBooked));
        }

        // Running requires an external booking on the drawer; without one the request aborts with
        // NO_ACTIVE_BOOKING.
        if (!drawer.IsExternallyBooked)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Drawer {request?.DrawerName} is not booked.");
            var serializedEventDataDrawerNotBooked =
                _jsonConverter.SerializeObject(
                    new
                    {
                        DrawerName = drawer.Name,
                        AbortReason = nameof(ExperimentAbortReasonEnum.NO_ACTIVE_BOOKING)
                    });
            return (null, new ExperimentAbortedAcknowledge(serializedEventDataDrawerNotBooked));
        }

        // The full plate list is read here only for the diagnostic log line below.
        var plates = _flashPlateInfoRepository.GetAllPlateInfosWithLocalization();
        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)}: All plates: {string.Join(',', plates.Select(p=> $"{p.DrawerId}_{p.SlotIndex} -> {p.FlashPlateInfo?.Barcode}"))}");
        // The plate is looked up by the drawer's ID and the requested slot, not by the requested
        // plate id.
        var plate = _flashPlateInfoRepository.GetPlateInfoByLocalization(drawer.ID, request.SlotId);
        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)}: " +
                        $"Plate- {(plate is null ? "null" : plate.Barcode ?? "")}, " +
                        $"detected at slot {request.SlotId}");

        // An empty or whitespace barcode is treated the same as an empty slot.
        if (plate is null || string.IsNullOrWhiteSpace(plate.Barcode))
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Plate barcode empty.");
            var serializedEventDataExperimentAbortedNoPlate =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.NO_PLATE)
                    });
            return (plate, new ExperimentAbortedAcknowledge(serializedEventDataExperimentAbortedNoPlate));
        }

        if (!IsPlateRunnable(plate))
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Plate has error or is in incorrect status.");
            var serializedEventDataExperimentAbortedPlateInvalidState =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.PLATE_INVALID_STATE)
                    });
            return (plate, new ExperimentAbortedAcknowledge(serializedEventDataExperimentAbortedPlateInvalidState));
        }

        // The Suite record is fetched by the requested plate id and may come back null.
        var suitePlate = await _plateApiService.GetPlateUuidAsync(request.PlateId.ToString());
        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)}: Plate taken from Suite Uuid: {suitePlate?.Uuid}");

        // When Suite returns no plate, the null-conditional yields null, which fails this
        // comparison unless the local plate type is null too.
        if (suitePlate?.PlateType != plate.PlateType)
        {
            _logger.LogError(
                "LabAutomation - Plate in Suite (suitePlate.PlateType) has different type than placed in the drawer (plate.PlateType).");
            var serializedEventDataExperimentAbortedNoMatchingPlateTypes =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.ISSUE_WITH_LINKING_PLATE)
                    });
            return (plate, new ExperimentAbortedAcknowledge(serializedEventDataExperimentAbortedNoMatchingPlateTypes));
        }

        // A Suite plate with no barcode passes; only a non-empty barcode that differs from the
        // drawer plate's barcode aborts.
        if (!string.IsNullOrWhiteSpace(suitePlate?.Barcode) && suitePlate.Barcode != plate.Barcode)
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Plate barcode different than expected.");
            var serializedEventDataExperimentAbortedNoMatchingBarcodes =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.NO_MATCHING_BARCODES)
                    });
            return (plate, new ExperimentAbortedAcknowledge(serializedEventDataExperimentAbortedNoMatchingBarcodes));
        }

        return (plate, null);
    }

    /// <summary>
    /// A plate is runnable when it has no run steps and no Uuid, or when it has steps, its last
    /// step has no error, it is Waiting with one of the listed error statuses, and not every step
    /// is Completed.
    /// </summary>
    private static bool IsPlateRunnable(FlashPlateInfo plate)
    {
        var steps = plate.DpcrRunSteps;
        var noRunSteps = steps == null || !steps.Any();
        var emptyUuid = string.IsNullOrEmpty(plate.Uuid);

        if (noRunSteps && emptyUuid)
        {
            return true;
        }

        // Null steps with a non-empty Uuid mean the plate is not runnable.
        if (steps == null)
        {
            return false;
        }

        Predicate<RunStepBase> hasError = c => c.ErrorStatus > 0;
        // True when the last step carries no error. With 3 steps and an error only at index 1,
        // FindLastIndex gives 1 while Count-1 is 2, so the result is true; an error at index 2
        // makes it false. An empty list gives -1 against -1, so the result is false.
        var lastOperationFinished = steps.FindLastIndex(hasError) != steps.Count - 1;
        // True only when the plate is Waiting and its ErrorStatus is Success, WarningResuming or
        // PauseReasonPowerOff.
        var plateError = plate is { PlateStatus: PlateState.Waiting, ErrorStatus: ServiceResponseCode.Success or ServiceResponseCode.WarningResuming or ServiceResponseCode.PauseReasonPowerOff };
        // A plate whose steps are all Completed is not run again.
        var isFinished = steps.All(c => c.Status == Flash.DataModel.Tasks.TaskState.Completed);

        return lastOperationFinished && plateError && !isFinished;
    }

    /// <summary>
    /// Checks disk space for all plates before anything starts. Only then does it pass the barcode
    /// to the task sequencer with the "Lab Automation" source label and return the started
    /// acknowledge.
    /// </summary>
    private AcknowledgeBase RunPlate(FlashPlateInfo plate)
    {
        if (!_resourceAvailability.HasFreeDiskSpaceToRunAllPlates())
        {
            _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: No space on disk.");
            var serializedEventDataExperimentAbortedNoDiskSpace =
                _jsonConverter.SerializeObject(
                    new
                    {
                        AbortReason = nameof(ExperimentAbortReasonEnum.NO_ENOUGH_DISK_SPACE)
                    });

            return new ExperimentAbortedAcknowledge(serializedEventDataExperimentAbortedNoDiskSpace);
        }

        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)}: Starting run.");
        _taskSequencer.RunPlate(plate.Barcode, "Lab Automation");
        _logger.LogInfo($"{Constant.HandlerLogPrefix(_commandType)} done: Plate start successfully.");
        return new acknowledge();
    }
}
