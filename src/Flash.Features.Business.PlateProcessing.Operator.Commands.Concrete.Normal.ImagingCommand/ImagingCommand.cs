/*
 * Moves a plate into the imager module with the hand, then images it one target at a time. For
 * each position the plate iterator yields, it finds the focus height, captures one frame per
 * imaging channel, and saves the frames to a per-well folder. Once the last section of a well is
 * done, it publishes a message. RunAsync chains two tasks: transport (retrieve and store), then
 * processing and the final task state. Abort and Interrupt cancel one shared token source that
 * stops autofocus, while the imaging loops check the Aborted and Interrupted flags between
 * channels. The task's LastPos, LastHandPosition, PlateBestZPositions and CurrentCapturedImage
 * carry progress and focus results between targets, and LastPos is also where the iterator starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Features.Debugging.ExecutionTimeCounters;
using Flash.Features.Debugging.ExecutionTimeCounters.Extensions;
using Flash.Features.Debugging.ExecutionTimeCounters.SafeWrapper;
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Helpers.Debugging.ExecutionTimeCounters;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Common.States;
using Flash.Module.Hand;
using Flash.Module.Imager;
using Flash.Module.Thermocycler;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Utils;
using Flash.Utils.FileSystem;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Arm;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand
{
    public sealed class ImagingCommand : PrimerThermocyclerImagerCommandBase<ImagingTask, IImagerModule,
        ModuleState, ITriggerNotifier>
    {
        #region Fields

        /// <summary>
        /// True when the plate's columns or rows are split into more than one section; it adds a
        /// section letter code to file names and image metadata.
        /// </summary>
        private readonly bool _isMultiSection;
        private readonly ICameraAutoFocusService _autoFocusService;
        private readonly IImagingHandPositionService _imagingHandPositionService;
        private readonly ICacheService _cacheService;

        private readonly ImagingSettings _settings;
        /// <summary>
        /// Fixed at construction; every target is imaged once per entry, in this order, and the
        /// distinct LED filters of these channels pick the default LED powers.
        /// </summary>
        private readonly IReadOnlyList<ImagingChannel> _imagingChannels;
        private readonly string _resultPath;
        private readonly IPngMetadataHelper _pngFileService;
        private readonly IMessageBus _messageBus;
        /// <summary>
        /// Cancelled by both AbortSpecificModule and Interrupt. Its token goes only to the
        /// autofocus search, and because it is never replaced, it stays cancelled for the rest of
        /// this command.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenAbortOrInterrupt;

        /// <summary>
        /// Starts false and is set on the first focus search, so the second argument given to
        /// GetImagingPos is true only on the first call this instance makes.
        /// </summary>
        private bool _isMatrixCalculationSaved;
        private readonly IFileSystemUtility _fileSystemUtility;
        private readonly ICapturedFrameSaver _capturedFrameSaver;

        #endregion

        #region Constructors

        public ImagingCommand(IImagerModule imagerModule, IHandModule handModule, ImagingTask task,
            PlatePosition currentPlatePos, ITriggerNotifier notifier, string resultPath,
            IEnumerable<ITCModule> thermoCyclerModules, IBarcodeScannerModule barcodeScannerModule,
            ICacheService cacheService, ICSWLogger logger, IFileSystemUtility fileSystemUtility,
            IPngMetadataHelper pngFileService, ICapturedFrameSaver capturedFrameSaver,
            IImagingChannelsProvider imagingChannelsProvider, IMessageBus messageBus,
            ICameraAutoFocusService autoFocusService, IImagingHandPositionService imagingHandPositionService,
            IBarcodesTracker barcodesTracker) : base(handModule, task, currentPlatePos, imagerModule,
            notifier, thermoCyclerModules, barcodeScannerModule, logger, messageBus, barcodesTracker)
        {
            _settings = Module.ImagingSetting;
            Aborted = false;
            Interrupted = false;
            _cancellationTokenAbortOrInterrupt = new CancellationTokenSource();
            // Example: 2 column sections and 1 row section give true; 1 and 1 give false.
            _isMultiSection = (CommandTask.PlateInfo.MicroplateReference.ColDefinition.Sections > 1
                               || CommandTask.PlateInfo.MicroplateReference.RowDefinition.Sections > 1);
            _resultPath = resultPath;
            _imagingChannels = imagingChannelsProvider.GenerateImagingChannels(CommandTask);
            _imagingHandPositionService = imagingHandPositionService;
            // Fills LED powers only when the task has none, so powers already on the task are
            // kept. CaptureSinglePhoto later looks up this table by each channel's LED filter,
            // which is why every distinct filter is passed here.
            task.RelativeLedPowers ??= Module.LedPowerSelector.GetOptimalLedPowers(_imagingChannels
                .Select(imagingChannel => imagingChannel.LedFilter).Distinct().ToArray());
            _autoFocusService = autoFocusService;
            _cacheService = cacheService;
            _fileSystemUtility = fileSystemUtility;
            _pngFileService = pngFileService;
            _capturedFrameSaver = capturedFrameSaver;
            _messageBus = messageBus;
        }

        #endregion

        protected override ServiceResponseCode TaskAbortedErrorCode => ServiceResponseCode.ImagingAborted;

        public override Task RunAsync()
        {
            // Starts from the task's persisted abort flag, so a task already marked aborted still
            // goes through transport but skips imaging.
            Aborted = this.CommandTask.HasBeenAborted;
            BookModule();

            _logger.LogInfoForLogAnalyzer($"{this.BarcodeSection} Start. {TaskState.Transporting}");
            NotifyTransportStart();
            // One root counter spans transport and imaging; it is finished and reported only
            // inside the processing branch of the continuation.
            var executionTimeCounter = new SafeExecutionTimeCounter(new ExecutionTimeCounter());
            var imagingCounter = executionTimeCounter.StartRootCounter("Imaging Command", "total-imaging-command-all");

            return Task.Run(() =>
            {
                try
                {
                    // If the plate already sits in the hand, retrieval is skipped and the plate
                    // goes straight to storing.
                    var skipsRetrievePlate = CurrentPlatePosition.Module.ModuleType == ModuleType.Hand;
                    _logger.LogInfoForLogAnalyzer($"{this.BarcodeSection} {(skipsRetrievePlate ? "No need to retrieve. Plate already in " : "Retrieve plate from ")} {CurrentPlatePosition}");
                    
                    if (!skipsRetrievePlate)
                    {
                        using (imagingCounter.StartSubCounterScope($"Retrieve plate from {CurrentPlatePosition.Module.Name}", "plate-retrieve"))
                        {
                            Retrieve(CurrentPlatePosition);
                        }
                    }
                    // The origin is released once the plate has left it or was never there, before
                    // storing starts.
                    UnBookPlateOrigin();
                    // The destination is the imager module this command runs on.
                    var storedPlatePosition = new PlatePosition(Module);
                    _logger.LogInfoForLogAnalyzer($"{this.BarcodeSection} Store plate to {storedPlatePosition}");
                    using(imagingCounter.StartSubCounterScope($"Store plate to {storedPlatePosition.Module.Name}", "plate-store")) {
                        Store(storedPlatePosition);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex.Message, ex);
                    // Transport failures are wrapped into a ServiceResponseException and handled
                    // as transport errors, separately from imaging errors below.
                    HandleTransportError(WrapImagingException(ex));
                }
                finally
                {
                    // Runs whether transport succeeded or failed, so the persisted abort flag also
                    // covers an abort that arrived during transport.
                    CommandTask.HasBeenAborted = Aborted || AbortedDuringTransport;
                    AfterRetrieveAndStorePlate();
                }
            }, SoftwareShutdownTokenSource.Token).ContinueWith(_ =>
            {
                // Runs after the transport task whatever its outcome, unless the shutdown token is
                // cancelled first.
                try
                {
                    // A task already in Error state keeps that state; returning here still runs
                    // the finally block, so AfterCommandExecution is not skipped.
                    if (CommandTask.State == TaskState.Error)
                        return;

                    // An abort that is already set when transport ends is recorded as a
                    // transport-time abort, which the state mapping below turns into
                    // PartiallyProcessed.
                    if (Aborted)
                        AbortedDuringTransport = true;

                    if (!Aborted && !Interrupted)
                    {
                        // Marks that imaging actually started; Interrupt reads this to decide
                        // whether it must release the hand booking itself.
                        ProcessRunning = true;
                        _logger.LogInfo($"{this.BarcodeSection} Start. {TaskState.Processing}");
                        NotifyTaskStart();
                        _logger.LogInfo(GetPlateDetails(CommandTask));
                        try
                        {
                            Imaging(imagingCounter);
                        }
                        finally
                        {
                            // The finally logs and closes the counters even when imaging throws,
                            // before the outer catch handles the error.
                            _logger.LogInfo($"{this.BarcodeSection}. Imaging - estimated step time: {TimeSpan.FromMilliseconds(CommandTask.TaskProgressInfo.EstimatedTotalStepTime)}");
                            imagingCounter.FinishCounting();
                            executionTimeCounter.FinishAndGenerateReport(_logger);
                        }
                    }

                    // Cases: aborted during transport gives PartiallyProcessed; aborted later
                    // gives Aborted. Interrupted with all images taken, for example 96 of 96,
                    // gives Completed, while 40 of 96 gives Interrupted. Otherwise the result is
                    // Completed.
                    CommandTask.State = Aborted
                        ? (AbortedDuringTransport ? TaskState.PartiallyProcessed : TaskState.Aborted)
                        : Interrupted
                            ? (CommandTask.ImagesToCaptureCount == CommandTask.CurrentCapturedImage
                                ? TaskState.Completed
                                : TaskState.Interrupted)
                            : TaskState.Completed;
                }
                catch (Exception ex)
                {
                    // The light source is shut down first so the LED does not stay on after a
                    // failed imaging run.
                    Module.LightSource.Shutdown();
                    _logger.LogException(ex.Message, ex);
                    HandleError(WrapImagingException(ex));
                }
                finally
                {
                    // Runs on every path, including the early return for the Error state.
                    AfterCommandExecution();

                    _logger.LogInfoForLogAnalyzer($"{this.BarcodeSection} End ({CommandTask.State}).");
                }
            }, SoftwareShutdownTokenSource.Token);
        }

        public override void InstrumentShutdownAbort()
        {
            _logger.LogInfoForLogAnalyzer(this.BarcodeSection + " Abortion due to instrument shut down requested.");
            base.InstrumentShutdownAbort();
        }

        /// <summary>
        /// Cancels the shared token so a running autofocus search stops; cancellation is
        /// cooperative and does not interrupt a capture already in progress.
        /// </summary>
        protected override void AbortSpecificModule()
        {
            _logger.LogInfoForLogAnalyzer(this.BarcodeSection + " Abort requested.");
            _cancellationTokenAbortOrInterrupt.Cancel(false);
            _logger.LogInfoForLogAnalyzer(this.BarcodeSection + " Aborted.");
        }

        /// <summary>
        /// Cancels autofocus, sets the flag the channel loop checks, and then blocks until
        /// WaitForCommandProcess is signalled.
        /// </summary>
        public void Interrupt()
        {
            _logger.LogInfoForLogAnalyzer(this.BarcodeSection + " Interrupt imaging requested.");
            _cancellationTokenAbortOrInterrupt.Cancel(false);
            Interrupted = true;
            WaitForCommandProcess.WaitOne();
            
            // When processing never started, Imaging's finally never ran, so the hand booking is
            // released here instead.
            if(!ProcessRunning) HandModule.BookedBy = null;

            _logger.LogInfoForLogAnalyzer(this.BarcodeSection + " Imaging interrupted.");
        }

        /// <summary>
        /// Called before each target and after any failure inside ImageTarget, so a missing plate
        /// is reported with its own error code rather than as the original exception.
        /// </summary>
        private void ThrowIfHandDropPlate()
        {
            if (!HandModule.HasPlate())
            {
                throw new ServiceResponseException(
                    $"Invalid {HandModule.Name} and Imager plate presence during Imaging step ({ServiceResponseCode.ImagingModuleMissingPlate})",
                    ServiceResponseCode.ImagingModuleMissingPlate);
            }
        }

        /// <summary>
        /// Used only for the log; it lists the plate geometry and the channel order that imaging
        /// will follow.
        /// </summary>
        private string GetPlateDetails(ImagingTask task)
        {
            var item = task.PlateInfo.MicroplateReference;
            var plateInfoBuilder = new StringBuilder("Plate details:\n");
            plateInfoBuilder.AppendLine($"Plate type: {item.PlateType}");
            plateInfoBuilder.AppendLine($"Imaging channels: {task.ImagingChannels.Count}");
            plateInfoBuilder.AppendLine($"Imaging direction: {item.ImagingDirection}");
            plateInfoBuilder.AppendLine($"Rows {item.RowDefinition.Count}, Cols: {item.ColDefinition.Count}");
            plateInfoBuilder.AppendLine($"Row sections: {item.RowDefinition.Sections}, Col sections: {item.ColDefinition.Sections}");
            plateInfoBuilder.AppendLine($"Imaging targets: {task.ImagingTargetsCount}");
            var imagingChannelsJoined = string.Join("\n", _imagingChannels.Select(x => x.Name.ToString()));
            plateInfoBuilder.AppendLine($"Imaging channels (ordered):\n{imagingChannelsJoined}");
            return plateInfoBuilder.ToString();
        }

        /// <summary>
        /// Example: filter name "red" on a multi-section plate, section "B", gives RED_B.PNG in the
        /// well folder; on a single-section plate it is RED.PNG.
        /// </summary>
        private string GenerateCapturedImagePath(MicroplatePos wellPosition, string filterName, string wellPath)
        {
            var fileName = _isMultiSection
                ? $"{filterName.ToUpper()}_{GetWellSectionName(wellPosition)}.PNG"
                : filterName.ToUpper() + ".PNG";
            return Path.Combine(wellPath, fileName);
        }

        /// <summary>
        /// Example: well index 7 and run step 3 give resultPath/uuid/3-Imaging/07. All sections of
        /// a well share this folder, and the upload message uses the same path.
        /// </summary>
        private string GetSaveFilePath(int wellIndex)
        {
            return Path.Combine(_resultPath, CommandTask.PlateInfo.Uuid,
                $"{CommandTask.RunStepIndex}-Imaging", wellIndex.ToString().PadLeft(2, '0'));
        }

        /// <summary>
        /// Turns the 1-based section number into letters in base 26, most significant first.
        /// Example with 2 column sections, SectionRow 1 and SectionCol 0: n = 0 + 1 + 1*2 = 3,
        /// which gives "C". For n = 28: remainder 2 gives "B", then n = 1 gives "A", so the result
        /// is "AB".
        /// </summary>
        private string GetWellSectionName(MicroplatePos wellPosition)
        {
            var sectionName = new StringBuilder();
            var n = wellPosition.SectionCol + 1 + (wellPosition.SectionRow * CommandTask.PlateInfo.MicroplateReference.ColDefinition.Sections);

            while (n > 0)
            {
                var remainder = n % 26;
                sectionName.Insert(0, (char)('A' + remainder - 1));
                n /= 26;
            }

            return sectionName.ToString();
        }

        /// <summary>
        /// Prepares the imager, then captures one frame. Metadata is filled in three stages: module
        /// state before capture, then camera info and frame data after. The caller takes the frame
        /// and either hands it to the image manager or disposes of it on abort.
        /// </summary>
        private IFrame CaptureSinglePhoto(ImagingChannel channel, double zPosition, ImagingMetadata metadata, ITimeSubCounterCreator creator)
        {
            using var imageChannelCounter = creator.StartSubCounterScope($"ImageChannel() :: {channel}");
            var gain = channel.Gain;
            var binningCapture = _settings.CaptureSetting.Binning;
            var exposureTime = channel.DurationOfExposure;
            var rotationFlag = _settings.CaptureSetting.RotationFlag;

            // The power comes from the per-task table filled in the constructor, looked up by the
            // channel's LED filter.
            var illuminationPower = CommandTask.RelativeLedPowers[channel.LedFilter];
            var chainedGroupName = "imaging-target-channel";
            // Runs to completion first, so the capture below starts with Z, filters, camera
            // settings and LED power already applied.
            PrepareImagerToCaptureImage(channel, zPosition, metadata, imageChannelCounter, chainedGroupName, rotationFlag, binningCapture, illuminationPower);

            metadata.SetValuesFromImagerModule(Module);

            IFrame value;
            using (imageChannelCounter.StartSubCounterScope("Taking actual picture", $"{chainedGroupName}-{channel.Name.ToLower()}({exposureTime})-capture-image"))
            {
                Module.CaptureImage(out value, gain, exposureTime,rotationFlag,
                    binningCapture,
                    illuminationPower, out var cameraInfo, liveStreamTrigger: true);

                metadata.ReadValuesFromCameraInfo(cameraInfo);
                metadata.SetValuesFromCapturedImage(value);

                _logger.LogDebug(
                    $"CameraInfo for captured photo: Gamma: {cameraInfo.Gamma}, BlackLevels: {cameraInfo.BlackLevels}, Sharpening: {cameraInfo.Sharpening}, " +
                    $"DeviceTemperature: {cameraInfo.DeviceTemperature}, DeviceUpTime: {cameraInfo.DeviceUptime}, PowerSupplyVoltage: {cameraInfo.PowerSupplyVoltage}.");
            }

            return value;
        }

        /// <summary>
        /// The four setup steps are independent and run in parallel. Task.WaitAll blocks until all
        /// of them finish and throws an AggregateException if any fails; WrapImagingException later
        /// looks one level into it.
        /// </summary>
        private void PrepareImagerToCaptureImage(ImagingChannel channel, double zPosition, ImagingMetadata metadata, 
            DisposableTimeCounter imageChannelCounter, string groupPrefix, RotationFlag rotationFlag, Binning binning, double illuminationPower)
        {
            using var initCounter = imageChannelCounter.StartSubCounterScope("Initialization", $"{groupPrefix}-pre-capture-setup");
            var exposureTime = channel.DurationOfExposure;
            var opticalFilter = channel.Name;
            var gain = channel.Gain;

            var zPos = new Coordinates
            {
                [Axis.Z] = zPosition
            };
            var tasks = new[]
            {
                Task.Run(async () =>
                {
                    // The Z target already includes the filter-specific autofocus compensation
                    // added in ImagingChannel.
                    using var _ = initCounter.StartSubCounterScope("Hand module Z-axis adjusting (filter compensation for better focus)");
                    HandModule.MoveTo(zPos);
                    // The delay lets the hand come to a full stop before capture; because it sits
                    // inside the task, WaitAll waits for it too.
                    await Task.Delay(_settings.MovementFullStopDelayMs);
                }),
                Task.Run(() =>
                {
                    Dictionary<ArmAxes, DateTime> result;
                    using (initCounter.StartSubCounterScope($"Rotating Led and Camera filter to: {opticalFilter}"))
                    {
                        result = Module.RotateChannelTo(channel.LedFilter, channel.CameraFilter);
                    }

                    // A null result means no encoder change times came back, so filter timing
                    // metadata is left unset for this frame.
                    if (result != null)
                    {
                        // The X entry holds the LED filter change time and the Y entry the camera
                        // filter change time.
                        var ledEncoderChangePosition = result[ArmAxes.X];
                        var cameraFilterEncoderChangePosition = result[ArmAxes.Y];

                        metadata.SetFiltersData(channel, ledEncoderChangePosition, cameraFilterEncoderChangePosition);
                    }
                }),
                Task.Run(() =>
                {
                    using var _ = initCounter.StartSubCounterScope("Setup camera parameters");
                    Module.SetupCameraParameters(gain, exposureTime,
                        rotationFlag, binning,
                        illuminationPower, true);
                }),
                Task.Run(() =>
                {
                    using var _ = initCounter.StartSubCounterScope("Setup LED power to imaging chanel");
                    Module.SetLightSourcePower(illuminationPower, true);
                })
            };

            Task.WaitAll(tasks);
        }

        /// <summary>
        /// Returns an empty list when the focus search is cancelled or when an abort or interrupt
        /// is seen before a channel. ImagingSequence treats that empty list as the signal to stop.
        /// </summary>
        private IList<ImagingCapturedImageData> ImageTarget(MicroplatePos platePosition, int wellIndex, ITimeSubCounterCreator creator)
        {
            try
            {
                var targetPosition = $"Col={platePosition.WellCol}:{platePosition.SectionCol}, Row={platePosition.WellRow}:{platePosition.SectionRow}";
                using var imageWellCounter = creator.StartSubCounterScope($"Image target: {targetPosition}", "imaging-target");
                Console.WriteLine($"\nTARGET: {targetPosition}\n");
                
                if (!TryFindBestFocusZ(platePosition, imageWellCounter, out var handPosition, out var wellBestFocusZ))
                    return new List<ImagingCapturedImageData>();

                using var imageChannelsCounter = imageWellCounter.StartSubCounterScope("Image all channels", "imaging-target-all-channels");
                var capturedData = new List<ImagingCapturedImageData>(_imagingChannels.Count);
                foreach (var channel in _imagingChannels)
                {
                    // Rollback example: with 3 channels and an abort after 2 captures, the image
                    // count drops by 2 and both frames are disposed, so the count includes only
                    // targets whose channels all finished.
                    if (this.Aborted || this.Interrupted)
                    {
                        CommandTask.CurrentCapturedImage -= capturedData.Count;
                        capturedData.ForEach(imageData => imageData.Frame.Dispose());
                        return new List<ImagingCapturedImageData>();
                    }

                    var next = ImagingChannel(platePosition, wellIndex, wellBestFocusZ, channel, handPosition, imageChannelsCounter);
                    capturedData.Add(next);
                    CommandTask.CurrentCapturedImage += 1;
                }

                return capturedData;
            }
            catch
            {
                // On any failure, a dropped plate replaces the error; otherwise the bare throw
                // rethrows the original exception with its stack trace.
                ThrowIfHandDropPlate();
                throw;
            }
        }

        /// <summary>
        /// Each found focus height is stored in PlateBestZPositions under its position; the
        /// autofocus service receives this table, and LogFocusMatrix prints it. The hand position
        /// is set before the try, so it is valid even when the method returns false.
        /// </summary>
        private bool TryFindBestFocusZ(
            MicroplatePos platePosition, 
            ITimeSubCounterCreator imageWellCounter, 
            out Position3D handPosition, 
            out double wellBestFocusZ)
        {
            var wellPositionAtPlate = CommandTask.PlateInfo.MicroplateReference.GetWellPositionAtPlate(platePosition);
            handPosition = _imagingHandPositionService.GetImagingPos(wellPositionAtPlate, !_isMatrixCalculationSaved);
            // Set before autofocus runs, so even if the first search is cancelled, later calls
            // pass false.
            _isMatrixCalculationSaved = true;
            try
            {
                // Extended search is chosen when there is no earlier position or focus result, or
                // when the hand moves far; see ShouldPerformExtendSearching.
                var extensive = ShouldPerformExtendSearching(CommandTask.LastHandPosition, handPosition);
                using var autoFocusCounter = imageWellCounter.StartSubCounterScope("Target focus finding", $"imaging-target-autofocus{(extensive ? "-extended" : string.Empty)}");
                var focusPoint = _autoFocusService.DetermineTargetOptimalZPosition(platePosition, handPosition, extensive, 
                    CommandTask.PlateBestZPositions, CommandTask.PlateInfo.MicroplateReference, autoFocusCounter, _cancellationTokenAbortOrInterrupt.Token);
                wellBestFocusZ = focusPoint.Z;
                CommandTask.PlateBestZPositions[platePosition] = focusPoint.Z;
                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarn(@"Operation AF has been canceled.");
                // Zero is only a placeholder; callers stop using it once false is returned.
                wellBestFocusZ = 0;
                return false;
            }
        }

        private ImagingCapturedImageData ImagingChannel(MicroplatePos platePosition, int wellIndex,
            double nextWellBestFocusZ, ImagingChannel channel, Position3D handPosition, ITimeSubCounterCreator channelsCounter)
        {
            var metadata = new ImagingMetadata();
            // Example: a best focus of 12.000 and a filter compensation of 0.150 give 12.150 as
            // the Z for this channel and its metadata.
            var compensatedFocusZ = nextWellBestFocusZ + Module.GetAfCompensation(channel.CameraFilter);
            
            var imagingRegionCoordinates = CommandTask.PlateInfo.MicroplateReference.GetImagingSectorCoordinates(platePosition);
            metadata.SetGripperPosition(handPosition.X, handPosition.Y, compensatedFocusZ);
            var wellSectionSymbol = GetWellSectionSymbol(platePosition);
            metadata.SetImagingSector(imagingRegionCoordinates, platePosition , wellSectionSymbol);
            
            
            Console.WriteLine($"IMAGING :: target: {platePosition} | {channel}");
            var captureSinglePhoto = CaptureSinglePhoto(channel, compensatedFocusZ, metadata, channelsCounter);

            var wellPath = GetSaveFilePath(wellIndex);
            var imagePath = GenerateCapturedImagePath(platePosition, channel.ImageFileName, wellPath);
            _logger.LogInfo($"Image captured: {platePosition}, {wellPath}");
            LogImageCaptured(platePosition, handPosition, compensatedFocusZ, channel);

            // Updated after every channel, so the next target's extended-search decision compares
            // against where the hand last imaged.
            CommandTask.LastHandPosition = handPosition;
           
            return new ImagingCapturedImageData
            {
                Frame = captureSinglePhoto,
                ImagePath = imagePath,
                WellPath = wellPath,
                Metadata = metadata.ToReadOnlyDictionary(this._cacheService.GetInstrumentSettingsJson())
               
            };
        }

        /// <summary>
        /// Example: the last position is (100, 50) and the new one is (105, 62). The Y difference
        /// is 12, which exceeds 10, so an extended search is used. A difference of exactly 10 on
        /// both axes does not trigger it.
        /// </summary>
        private bool ShouldPerformExtendSearching(Position3D commandTaskLastHandPosition, Position3D handPosition)
        {
            if (commandTaskLastHandPosition == null || !CommandTask.PlateBestZPositions.Any())
                return true;

            if (Math.Abs(handPosition.X - commandTaskLastHandPosition.X) > 10
                || Math.Abs(handPosition.Y - commandTaskLastHandPosition.Y) > 10)
            {
                _logger.LogInfo(
                    $"Target is further away" +
                    $"  X:{Math.Abs(handPosition.X - commandTaskLastHandPosition.X).ToPrecisionOfPositionDouble(3)}" +
                    $"  Y:{Math.Abs(handPosition.Y - commandTaskLastHandPosition.Y).ToPrecisionOfPositionDouble(3)}" +
                    $"  extended searching required.");
                return true;
            }

            return false;
        }

        private void LogImageCaptured(MicroplatePos platePosition, Position3D handPosition, double compensatedFocusZ, ImagingChannel channel)
        {
            var totalTime = CommandTask.TaskProgressInfo.EstimatedTotalStepTime;
            var elapsedTime = CommandTask.TaskProgressInfo.ElapsedStepTime;
            // The percentage is clamped to 0 through 100; for example, 30 elapsed of 120 total
            // logs 25.0%.
            var currentProgress = Math.Max(Math.Min(100 * elapsedTime / totalTime, 100), 0);
            _logger.LogInfo($"{BarcodeSection} Imaging step progress: {currentProgress,5:F1}%," +
                            $" Time elapsed/total: {elapsedTime}/{totalTime}," +
                            $" Images current/total: {CommandTask.CurrentCapturedImage}/{CommandTask.ImagesToCaptureCount}.");

            var capturedPosition = new Coordinates
            {
                [Axis.X] = handPosition.X,
                [Axis.Y] = handPosition.Y,
                [Axis.Z] = compensatedFocusZ 
            };

            // Each axis is formatted with three decimals and joined in the order Coordinates lists
            // its axes.
            var axes = capturedPosition.Axes.Select(ax => capturedPosition[ax].ToString("F3"));
            var joinedAxes = string.Join(", ", axes);
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Image captured info -" +
                                          $" channel: {channel.Name.ToUpperInvariant(),7} " +
                                          $" plate position: {platePosition} " +
                                          $" hand position: {joinedAxes}");
        }

        /// <summary>
        /// Empty for single-section plates, so their metadata carries no section code.
        /// </summary>
        private string GetWellSectionSymbol(MicroplatePos platePosition)
        {
            var wellSectionSymbol = string.Empty;
            if (_isMultiSection)
            {
                wellSectionSymbol = GetWellSectionName(platePosition);
            }

            return wellSectionSymbol;
        }

        /// <summary>
        /// The finally turns the LED off and releases the hand booking on every outcome, including
        /// abort, interrupt and errors.
        /// </summary>
        private void Imaging(ITimeSubCounterCreator counterCreator)
        {
            try
            {
                InitializeImager(counterCreator);
                ImagingSequence(counterCreator);
            }
            finally
            {
                Module.SetLightSourcePower(0.0d, false);
                HandModule.BookedBy = null;
            }
        }

        /// <summary>
        /// Stopping the live stream, homing and setting the LED run in parallel, and all must
        /// finish before the sequence starts.
        /// </summary>
        private void InitializeImager(ITimeSubCounterCreator counterCreator)
        {
            using var initializationCounter = counterCreator.StartSubCounterScope("Imager initialization", "imaging-init");
            _logger.LogInfoForLogAnalyzer($"{BarcodeSection} Begin: stop using camera, homing imager, set LED power");
            var tasks = new[]
            {
                Task.Run(() =>
                {
                    using var _ = initializationCounter.StartSubCounterScope("Imager - stop live streaming");
                    Module.StopLiveStreaming();
                }), Task.Run(() =>
                {
                    using var _ = initializationCounter.StartSubCounterScope("Imager homing");
                    Module.Home();
                }),
                Task.Run(() =>
                {
                    using var _ = initializationCounter.StartSubCounterScope("Setup LED source power");
                    // The LED starts at the autofocus illumination power because focusing happens
                    // before any channel capture.
                    Module.SetLightSourcePower(_settings.AFSettings.AFCapture.IlluminationPower, false);
                })
            };
            Task.WaitAll(tasks);
        }

        private void ImagingSequence(ITimeSubCounterCreator counterCreator)
        {
            using var imagingSequenceCounter = counterCreator.StartSubCounterScope("Entire core imaging sequence", "imaging-sequence");
            _logger.LogInfo($"Start imaging from {CommandTask.LastPos}.");
            // The iterator resumes from LastPos, which is updated when a target is abandoned.
            var iterator = new MicroplatePosIterator(CommandTask.PlateInfo.MicroplateReference, CommandTask.LastPos);
            // One manager buffers frames across targets; the using statement disposes it when the
            // sequence ends or throws.
            using var imageProcessor = new ImagingCapturedImageManager(_logger, _pngFileService, _fileSystemUtility, _capturedFrameSaver);

            foreach (var curentPos in iterator)
            {
                // Checked before every target, so a plate lost between targets stops the run with
                // the plate-missing error.
                ThrowIfHandDropPlate();
                var wellIndex = iterator.GetWellIndex();
                _logger.LogInfo($"Start imaging target: {curentPos} well index: {wellIndex}");

                var images = ImageTarget(curentPos, wellIndex, imagingSequenceCounter);
                if (!images.Any())
                {
                    // The abandoned target is stored as the resume point, and the method returns
                    // without logging the focus matrix.
                    CommandTask.LastPos = curentPos;
                    _logger.LogWarn($"Aborting imaging target: {curentPos} well index: {wellIndex}");
                    return;
                }

                using (imagingSequenceCounter.StartSubCounterScope(
                           $"Save images (count: {imageProcessor.ImageCount}) to disk (once per well), pos: {curentPos}",
                           "save-images"))
                {
                    imageProcessor.AddRange(images);
                    // Images are written and the buffer cleared after each target, so frames from
                    // one target are not kept into the next.
                    imageProcessor.SaveToDiskAndCleanBuffer();
                }

                _logger.LogInfo($"End imaging target: {curentPos} well index: {wellIndex}");

                //well-safe image capture garantee
                if (!iterator.IsLastSecOfWell())
                    continue;

                // Published only after the last section of a well is saved, so the receiver sees
                // the complete well folder.
                NotifyImageReadyToUpload(wellIndex);
            }

            LogFocusMatrix();
        }

        /// <summary>
        /// Prints a grid from row 0 to the highest focused row and from column 0 to the highest
        /// focused column. It reads only the entries for section (0, 0) of each well. For example,
        /// focus results for rows 0–1 and columns 0–2 print two lines of three values each.
        /// </summary>
        private void LogFocusMatrix()
        {
            if (!CommandTask.PlateBestZPositions.Any())
                return;

            var focusMatrixLog = new StringBuilder("Focus matrix for plate: \r\n");
            var focusMatrixKeysLog = new StringBuilder("display focus matrix keys: \r\n");
            for (var row = 0; row <= CommandTask.PlateBestZPositions.Max(s => s.Key.WellRow); row++)
            {
                focusMatrixLog.Append($"row: ");
                for (var col = 0;
                     col <= CommandTask.PlateBestZPositions.Max(s => s.Key.WellCol);
                     col++)
                {
                    var key = new MicroplatePos(row, col, 0, 0);
                    focusMatrixLog.Append($"{CommandTask.PlateBestZPositions[key].ToPrecisionOfPositionDouble(3):###.000}  ");
                    focusMatrixKeysLog.Append($"{key} ");
                }

                focusMatrixLog.AppendLine();
                focusMatrixKeysLog.AppendLine();
            }

            _logger.LogDebug(focusMatrixKeysLog.ToString());
            _logger.LogInfo(focusMatrixLog.ToString());
        }

        private void NotifyImageReadyToUpload(int wellIndex)
        {
            // The folder path matches GetSaveFilePath, the folder the well's images were just
            // written to.
            var messageImageCaptured = new ImageCapturedData(GetSaveFilePath(wellIndex), CommandTask.PlateInfo.Barcode,
                CommandTask.PlateInfo.Uuid, CommandTask.RunStepIndex, wellIndex);

            _messageBus.Publish(new ImageCapturedMessage<ImageCapturedData>(messageImageCaptured));
        }

        /// <summary>
        /// Prefers the exception itself, then its inner exception, such as the first inner
        /// exception of an AggregateException from Task.WaitAll. Otherwise it returns a generic
        /// imaging error that keeps the original as the inner exception.
        /// </summary>
        private static Exception WrapImagingException(Exception ex)
        {
            return ex as ServiceResponseException
                   ?? ex.InnerException as ServiceResponseException
                   ?? new ServiceResponseException("Generic imaging error occurred.", ServiceResponseCode.ImagingGenericError, ex);
        }
    }
}
