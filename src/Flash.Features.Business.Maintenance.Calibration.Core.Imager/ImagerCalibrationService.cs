/*
 * Carries out imager servicing on the modules given by the hardware info. Filter changes and
 * single captures go through Run, which turns exceptions into response codes. Moving a plate to
 * the imager and back happens under the modules lock, through one ImagerCalibrationCommand kept in
 * the maintenance command container. MovePlateToImager creates and stores the command,
 * ReturnPlateFromImager finds it by barcode, and MoveHand needs it with the plate at the imager.
 * The command is abandoned once the plate is not at the imager after a move, so a new move can
 * start.
 */
using System;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Microplate;
using Flash.DataModel.Service;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Core.Imager.Concrete;
using Flash.Features.Business.Maintenance.Common;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Imager
{
    /// <inheritdoc />
    public class ImagerCalibrationService : IImagerCalibrationService
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IMaintenanceCommandContainer _commandContainer;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IMicroplateReferenceRepository _microplateReferenceRepository;
        private readonly IImagingHandPositionService _imagingHandPositionService;
        private readonly ICSWLogger _logger;

        public ImagerCalibrationService(IHardwareInfo hardwareInfo, IMaintenanceCommandContainer commandContainer,
            IBarcodesTracker barcodesTracker, IMicroplateReferenceRepository microplateReferenceRepository,
            IImagingHandPositionService imagingHandPositionService, ICSWLogger logger)
        {
            _hardwareInfo = hardwareInfo;
            _commandContainer = commandContainer;
            _barcodesTracker = barcodesTracker;
            _microplateReferenceRepository = microplateReferenceRepository;
            _imagingHandPositionService = imagingHandPositionService;
            _logger = logger;
        }

        public ServiceResponseCode ChangeFilter(string ledFilter, string cameraFilter)
        {
            var imager = _hardwareInfo.ImagerModule;
            _logger.LogInfo($"Imager calibration: change filters to LED {ledFilter}, camera {cameraFilter}.");
            // An exception from the filter lookup or the rotation is reported as
            // Server_FilterArmMovementFailed, unless it is a ServiceResponseException carrying its
            // own non-success code.
            return Run(() => imager.RotateChannelTo(imager.GetOpticalFilter(ledFilter), imager.GetOpticalFilter(cameraFilter)),
                ServiceResponseCode.Server_FilterArmMovementFailed);
        }

        public ServiceResponseCode MovePlateToImager(string barcode)
        {
            // The lock is held for the whole move, including the wait on the command, so other
            // holders of the modules lock wait until the move ends.
            using var _ = _hardwareInfo.ModulesLock.Lock();
            // Only one imager command may exist at a time; a second request fails with
            // ThereIsOtherImagerCalibrationCommandInProgress809 without touching the hardware.
            if (_commandContainer.GetCommand<ImagerCalibrationCommand>() is not null)
                return ServiceResponseCode.ThereIsOtherImagerCalibrationCommandInProgress809;

            var drawerPosition = _barcodesTracker.SearchBarcodeInDrawer(barcode);
            if (drawerPosition is null) return ServiceResponseCode.PlatePositionAtDrawerNotFound810;

            var command = new ImagerCalibrationCommand(_hardwareInfo.HandModule, barcode, drawerPosition, _hardwareInfo.ImagerModule, _logger);
            // The command is stored before it runs and removed again if the plate did not reach
            // the imager. On success it stays stored for ReturnPlateFromImager and MoveHand.
            _commandContainer.SetCommand(command);
            // Blocks on the worker task. Move errors never escape from it; they end up in
            // ErrorCode, which is returned below.
            command.RunAsync().GetAwaiter().GetResult();
            if (!command.IsPlateAtImager) _commandContainer.AbandonCommand<ImagerCalibrationCommand>();
            return command.ErrorCode;
        }

        public ServiceResponseCode ReturnPlateFromImager(string barcode)
        {
            using var _ = _hardwareInfo.ModulesLock.Lock();
            var command = _commandContainer.GetCommand<ImagerCalibrationCommand>();
            // A barcode other than the one being serviced counts as no calibration in progress,
            // and the plate stays at the imager.
            if (command is null || command.Barcode != barcode) return ServiceResponseCode.NoCalibrationInProgress;

            command.ReturnAsync().GetAwaiter().GetResult();
            // If the return fails, the command stays stored, so the return can be tried again with
            // the same barcode.
            if (!command.IsPlateAtImager) _commandContainer.AbandonCommand<ImagerCalibrationCommand>();
            return command.ErrorCode;
        }

        public ServiceResponseCode SingleCapture(ImagerSingleCaptureData imagerSingleCaptureData)
        {
            var imager = _hardwareInfo.ImagerModule;
            // Filters, gain and exposure are set in that order before the capture. The frame is
            // only logged by size and disposed, not kept.
            return Run(() =>
            {
                imager.RotateChannelTo(imager.GetOpticalFilter(imagerSingleCaptureData.LedFilter),
                    imager.GetOpticalFilter(imagerSingleCaptureData.CameraFilter));
                imager.SetCaptureGain(imagerSingleCaptureData.Gain);
                imager.SetCaptureExposure(imagerSingleCaptureData.ExposureDuration);
                imager.CaptureImage(out var frame);
                _logger.LogInfo($"Imager calibration: captured {frame.Width}x{frame.Height}.");
                frame.Dispose();
            }, ServiceResponseCode.ImagerError);
        }

        public Position3D MoveHand(MicroplatePos microplatePos)
        {
            var command = _commandContainer.GetCommand<ImagerCalibrationCommand>();
            // Unlike the other methods, a missing plate makes this throw instead of returning a
            // code.
            if (command is null || !command.IsPlateAtImager)
                throw new ServiceResponseException("No plate at the imager.", ServiceResponseCode.NoCalibrationInProgress);

            // The plate definition is looked up by the command's barcode, so the well position
            // belongs to the plate being serviced.
            var microplate = _microplateReferenceRepository.GetFirstOrNull(command.Barcode)
                             ?? throw new ServiceResponseException($"No plate definition for {command.Barcode}.", ServiceResponseCode.NotFoundPlateDefinition);
            var handPosition = _imagingHandPositionService.GetImagingPos(microplate.GetWellPositionAtPlate(microplatePos), false);
            // The hand is sent to the computed imaging position, and that same position is
            // returned to the caller.
            _hardwareInfo.HandModule.MoveTo(new Coordinates(handPosition.X, handPosition.Y, handPosition.Z));
            return handPosition;
        }

        private ServiceResponseCode Run(Action action, ServiceResponseCode failure)
        {
            try
            {
                action();
                return ServiceResponseCode.Success;
            }
            catch (ServiceResponseException e)
            {
                _logger.LogException("Imager calibration failed.", e);
                // A ServiceResponseException carrying Success would report a failed action as
                // successful, so it is replaced by the caller's failure code.
                return e.ResponseCode == ServiceResponseCode.Success ? failure : e.ResponseCode;
            }
            catch (Exception e)
            {
                _logger.LogException("Imager calibration failed.", e);
                return failure;
            }
        }
    }
}
