/*
 * Collects the device's current error responses. These are per-plate failures grouped by summary
 * code with plate names, a pending drawer plate-presence error, module and drawer-slot faults,
 * image transfer failures by barcode, and a low-disk-space flag. The plate-presence error arrives
 * through the NormalOperator event subscribed in the constructor and is kept in a field. The
 * handler and GetErrorNotification both lock on _errorStatusHelper, so that field and the grouping
 * dictionary are not read while they are being replaced. _errorStatusHelper is scratch state that
 * is rebuilt on each call: AddErrorStatusWithPlateName fills it and
 * GetListErrorStatusWithPlateName turns it into responses.
 */
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.RunSteps;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Operator;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Module.Common.States;
using Flash.Storages.PlateStore.Abstractions;

namespace Flash.Features.Business.InternalReporting.Core;

public sealed class FlashErrorNotification : IFlashErrorNotification
{
    private readonly IResourcesAvailabilityChecker _resourcesAvailabilityChecker;
    private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly IImageTransferManager _imageTransferManager;
    /// <summary>
    /// Holds the last value received from the plate-presence event until the event fires again with
    /// null; each GetErrorNotification call reports it while it is non-null.
    /// </summary>
    private EjectRetractResponseWithSlot _errorDrawerPlatePresence;

    /// <summary>
    /// Maps a summary error code to the plate names that produced it. It also serves as the lock
    /// object shared with the event handler.
    /// </summary>
    private readonly Dictionary<ServiceResponseCode, List<string>> _errorStatusHelper =
        new Dictionary<ServiceResponseCode, List<string>>();

    public FlashErrorNotification(IHardwareInfo hardwareInfo, IFlashPlateInfoRepository flashPlateInfoRepository,
        NormalOperator normalOperator, IResourcesAvailabilityChecker resourcesAvailabilityChecker,
        IImageTransferManager imageTransferManager)
    {
        _hardwareInfo = hardwareInfo;
        _flashPlateInfoRepository = flashPlateInfoRepository;
        _resourcesAvailabilityChecker = resourcesAvailabilityChecker;
        _imageTransferManager = imageTransferManager;
        // The handler writes _errorDrawerPlatePresence under the same lock that
        // GetErrorNotification holds while it reads that field.
        normalOperator.InvalidDrawerPlatePresence += InvalidDrawerPlatePresence;
    }

    public IEnumerable<IServiceResponse> GetErrorNotification()
    {
        var errorStatus = new List<IServiceResponse>();

        lock (_errorStatusHelper)
        {
            // Cleared first so the plate groupings reflect only the plates seen in this call.
            _errorStatusHelper.Clear();

            // psrIndex is the 1-based drawer position. plateIndex is not reset per drawer, so it
            // counts plates across all drawers: if drawer 1 holds three plates, the first plate of
            // drawer 2 is named slot 4.
            int psrIndex = 0, plateIndex = 0;
            foreach (var drawerModule in _hardwareInfo.DrawerModules)
            {
                ++psrIndex;
                foreach (var plate in _flashPlateInfoRepository.GetPlatesByDrawerId(drawerModule.ID))
                {
                    ++plateIndex;
                    // && binds tighter than ||. A plate is skipped when it is null, or when its
                    // status is SampleStatusUnknown and every run step is Ok. A plate with that
                    // status and no steps is skipped as well, because All is true on an empty
                    // list.
                    if (plate == null || plate.ErrorStatus == ServiceResponseCode.SampleStatusUnknown &&
                        plate.DpcrRunSteps.All(s => s.ErrorStatus == ServiceResponseCode.Ok))
                    {
                        continue;
                    }

                    // An unnamed plate gets a positional placeholder name.
                    var plateName = string.IsNullOrEmpty(plate.Name) ? $">> Drawer {psrIndex} slot {plateIndex} <<" : plate.Name;
                    switch (plate.ErrorStatus)
                    {
                        // These codes are reported as they are, under the plate's own status.
                        case ServiceResponseCode.RunLocationUnknown:
                        case ServiceResponseCode.PlateMovedManuallyFromPsr:
                        case ServiceResponseCode.RunInProgressBeforePowerFailure:
                        case ServiceResponseCode.OperatorAborted:
                        case ServiceResponseCode.RunFailedAfterStart:
                        case ServiceResponseCode.BarcodeUnreadable:
                        case ServiceResponseCode.UserDoorOpenDuringRun:
                            AddErrorStatusWithPlateName(plate.ErrorStatus, plateName);
                            break;
                        default:
                        {
                            // A summary code is derived from run steps only for a plate that is
                            // not RunSuccessful, has at least one step, and has either an Ok
                            // status or a step whose numeric code lies in 400-499.
                            if (plate.PlateStatus != PlateState.RunSuccessful &&
                                (plate.ErrorStatus == ServiceResponseCode.Ok ||
                                 plate.DpcrRunSteps.Any(s => (int) s.ErrorStatus >= 400 && (int) s.ErrorStatus <= 499)) && 
                                 plate.DpcrRunSteps.Count > 0)
                            {
                                // If the final step ended Ok, nothing is reported for this plate.
                                if (plate.DpcrRunSteps[^1].ErrorStatus == ServiceResponseCode.Ok)
                                {
                                    break;
                                }

                                // Scans backwards from the last step, and the first step that is
                                // not skipped decides the summary. A step whose code falls in none
                                // of the ranges below is also passed over, and the scan moves to
                                // the earlier step.
                                for (var i =  plate.DpcrRunSteps.Count - 1; i >= 0; i--)
                                {
                                    // Relational patterns compare enum values numerically, so
                                    // these checks depend on the declared order of
                                    // ServiceResponseCode.
                                    if (plate.DpcrRunSteps[i].ErrorStatus is <= ServiceResponseCode.Ok
                                        or ServiceResponseCode.IrZoneFailed
                                        or ServiceResponseCode.LysisInProgress)
                                    {
                                        continue;
                                    }

                                    // Because the scan runs backwards, a latest step in this range
                                    // yields FailedSampleStatus even if earlier steps fall in the
                                    // timeout range.
                                    if (plate.DpcrRunSteps[i].ErrorStatus is 
                                        >= ServiceResponseCode.UnknownRunStepError and 
                                        <= ServiceResponseCode.RunStepGeneralError)
                                    {
                                        AddErrorStatusWithPlateName(ServiceResponseCode.FailedSampleStatus, plateName);
                                        break;
                                    }

                                    if (plate.DpcrRunSteps[i].ErrorStatus is >= ServiceResponseCode.ExcessiveDrift
                                        and <= ServiceResponseCode.FailedWarmUpRunStatus)
                                    {
                                        AddErrorStatusWithPlateName(ServiceResponseCode.TimeOutSampleStatus, plateName);
                                        break;
                                    }

                                    if (plate.DpcrRunSteps[i].ErrorStatus is >= ServiceResponseCode.GeneralError
                                        and <= ServiceResponseCode.MaxRunSimulationReached)
                                    {
                                        // Image transfer codes stop the scan without adding a
                                        // plate entry. Image transfer responses are instead added
                                        // by ApplyImageTransferErrors from the image transfer
                                        // manager's barcode lists.
                                        if (plate.DpcrRunSteps[i].ErrorStatus is not (ServiceResponseCode.ImageTransferFailed
                                            or ServiceResponseCode.ImageTransferError
                                            or ServiceResponseCode.ImageTransferNotificationFailed))
                                        {
                                            AddErrorStatusWithPlateName(ServiceResponseCode.RunFailedSampleStatus, plateName);
                                        }

                                        break;
                                    }
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // Plate groups come first in the result, then the plate-presence error, module faults,
            // image transfer lists and finally the disk-space flag.
            errorStatus.AddRange(GetListErrorStatusWithPlateName());

            // Read under the lock because the event handler replaces this field.
            if (_errorDrawerPlatePresence != null)
            {
                errorStatus.Add(new ServiceResponse<EjectRetractResponseWithSlot>
                    (ServiceResponseCode.PsrSlotCheckFailed, _errorDrawerPlatePresence));
            }
        }

        if (_hardwareInfo!= null)
        {
            if (_hardwareInfo.HandModule.CurrentState == ModuleState.Faulted)
            {
                // GetModuleErrorResponse uses the module's own error code and falls back to the
                // given default only when that code is Ok.
                errorStatus.Add(GetModuleErrorResponse(_hardwareInfo.HandModule.ErrorCode,
                    ServiceResponseCode.MoveHandFault));
            }

            if (_hardwareInfo.PrimerRollerModule.CurrentState == PrimerRollerModuleState.Faulted)
            {
                errorStatus.Add(GetModuleErrorResponse(_hardwareInfo.PrimerRollerModule.ErrorCode,
                    ServiceResponseCode.PreLoadRollersFailed));
            }

            if (_hardwareInfo.ImagerModule.CurrentState == ModuleState.Faulted)
            {
                errorStatus.Add(GetModuleErrorResponse(_hardwareInfo.ImagerModule.ErrorCode,
                    ServiceResponseCode.ImagerError));
            }

            if (_hardwareInfo.BarcodeScannerModule.CurrentState == ModuleState.Faulted)
            {
                errorStatus.Add(GetModuleErrorResponse(_hardwareInfo.BarcodeScannerModule.ErrorCode,
                    ServiceResponseCode.ScannerNotRead));
            }

            // A faulted thermocycler whose error code is Ok is reported as GeneralErrorWithData.
            foreach (var thermocycler in _hardwareInfo.ThermoCyclerModules)
            {
                if (thermocycler.CurrentState == TCModuleState.Faulted)
                {
                    errorStatus.Add(GetModuleErrorResponse(thermocycler.ErrorCode,
                        ServiceResponseCode.GeneralErrorWithData));
                }
            }

            foreach (var drawer in _hardwareInfo.DrawerModules)
            {
                if (drawer.CurrentState == DrawerModuleState.Faulted)
                {
                    errorStatus.Add(GetModuleErrorResponse(drawer.ErrorCode, ServiceResponseCode.DrawerError));
                }

                // Each non-Ok slot code becomes its own response, so a drawer with two failing
                // slots adds two entries besides any drawer fault.
                foreach (var slot in drawer.SlotsErrorCode)
                {
                    if(slot==ServiceResponseCode.Ok)
                        continue;
                    errorStatus.Add(GetModuleErrorResponse(slot, ServiceResponseCode.DrawerError));
                }
            }
        }
        
        ApplyImageTransferErrors(errorStatus);
        
        // Added only when space is insufficient, with false as the payload.
        if (!_resourcesAvailabilityChecker.HasFreeDiskSpaceToRunAllPlates())
            errorStatus.Add(new ServiceResponse<bool>(ServiceResponseCode.StorageNotHasEnoughSpaceToRunAllPlate, false));

        return errorStatus;
    }

    /// <summary>
    /// BarcodeUnreadable is recorded once with an empty list and never receives names, so its
    /// response carries no plate names. Every other code collects names in the order the plates are
    /// visited, duplicates included.
    /// </summary>
    private void AddErrorStatusWithPlateName(ServiceResponseCode responseCode, string plateName)
    {
        if (!_errorStatusHelper.ContainsKey(responseCode))
        {
            if (responseCode == ServiceResponseCode.BarcodeUnreadable)
            {
                _errorStatusHelper[responseCode] = new List<string>();
            }
            else
            {
                var newList = new List<string> {plateName};
                _errorStatusHelper.Add(responseCode, newList);
            }
        }
        else
        {
            if (responseCode == ServiceResponseCode.BarcodeUnreadable)
                return;
            if (_errorStatusHelper.TryGetValue(responseCode, out var plateNames))
            {
                plateNames.Add(plateName);
                _errorStatusHelper[responseCode] = plateNames;
            }
        }
    }

    /// <summary>
    /// Each of the three categories is added only when its barcode list is non-empty, so an empty
    /// category produces no response.
    /// </summary>
    private void ApplyImageTransferErrors(List<IServiceResponse> errorStatus)
    {
        var imageTransferFailedBarcodes = _imageTransferManager.GetPlateBarcodesForImageTransferFailed();
        if (imageTransferFailedBarcodes.Any())
        {
            errorStatus.Add(new ServiceResponse<List<string>>(ServiceResponseCode.ImageTransferFailed, imageTransferFailedBarcodes));
        }

        var genericImageTransferErrorBarcodes = _imageTransferManager.GetPlateBarcodesForGenericImageTransferError();
        if (genericImageTransferErrorBarcodes.Any())
        {
            errorStatus.Add(new ServiceResponse<List<string>>(ServiceResponseCode.ImageTransferError, genericImageTransferErrorBarcodes));
        }

        var imageTransferNotificationFailedBarcodes = _imageTransferManager.GetPlateBarcodesForImageTransferNotificationFails();
        if (imageTransferNotificationFailedBarcodes.Any())
        {
            errorStatus.Add(
                new ServiceResponse<List<string>>(ServiceResponseCode.ImageTransferNotificationFailed, imageTransferNotificationFailedBarcodes));
        }
    }

    /// <summary>
    /// Builds one response per code, each wrapping the stored name list. The next call clears the
    /// dictionary and creates new lists, so a list that has already been returned is not refilled.
    /// It is called while the lock is held.
    /// </summary>
    private IEnumerable<IServiceResponse> GetListErrorStatusWithPlateName()
    {
        var listResult = new List<IServiceResponse>();
        foreach (var item in _errorStatusHelper.ToArray())
        {
            if (_errorStatusHelper.TryGetValue(item.Key, out var plateNames))
            {
                listResult.Add(new ServiceResponse<List<string>>(item.Key, plateNames));
            }
        }


        return listResult;
    }
    private ServiceResponse GetModuleErrorResponse(ServiceResponseCode moduleErrorCode, ServiceResponseCode defaultErrorCode)
    {
        // Example: a faulted hand whose ErrorCode is Ok produces MoveHandFault, while any other
        // ErrorCode is reported unchanged; the payload is false in both cases.
        var error = moduleErrorCode == ServiceResponseCode.Ok ? defaultErrorCode : moduleErrorCode;
        return new ServiceResponse<bool>(error, false);
    }

    /// <summary>
    /// A null argument clears the pending error. Otherwise a new EjectRetractResponseWithSlot is
    /// stored, built from the argument's slots, module name, drawer ID and status, with null as the
    /// last constructor argument.
    /// </summary>
    private void InvalidDrawerPlatePresence(object sender, EjectRetractResponseWithSlot args)
    {
        lock (_errorStatusHelper)
        {
            _errorDrawerPlatePresence = args == null
                ? null
                : new EjectRetractResponseWithSlot(args.Slots, args.ModuleName, args.DrawerID, args.Status, null);
        }
    }
}
