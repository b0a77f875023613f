/*
 * Drives an imaging station built from a camera, a two-axis rotating filter arm and an LED light
 * source. Each public operation runs behind a state-machine prerequisite from the module base.
 * Callers must call Initialize (only from Stopped) and then Home (from Initialized or Ready)
 * before RotateChannelTo, which requires Ready. Captures and parameter setup run in retry loops:
 * on failure the camera is shut down, the LED is set to zero, the loop waits 5 s and then
 * reinitializes, for up to 5 attempts. Filter positions come from the cached imaging settings, and
 * AF compensation is fetched lazily and kept per filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.Memento;
using Flash.Common.Services.SystemInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.DataModel.PersistableObject;
using Flash.DataModel.Profile;
using Flash.Features.Business.HardwareStatistics.Abstractions;
using Flash.Features.Business.HardwareStatistics.Services;
using Flash.Features.Business.Maintenance.SelfTesting.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Flash.Module.Common.States.ModuleStateExtensions;
using Flash.Module.Imager.Streamer;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Time;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Extensions;
using Talbetra.Flash.Driver.Illuminator;

namespace Flash.Module.Imager
{
    /// <summary>
    /// Modul yang menjadi bagian dari Desain Imager Sub-System Falcon2
    /// </summary>
    public partial class ImagerModule : ModuleBase<ModuleState>, IImagerModule
    {
        /// <summary>
        /// Queried only when GetAfCompensation misses its in-memory entry for a filter.
        /// </summary>
        private readonly AfCompensationService _afCompensationService;
        /// <summary>
        /// Per-filter memo of AF compensation values. Entries are added but never removed, so a
        /// value fetched once is reused for the module's lifetime. It is a plain Dictionary with no
        /// locking.
        /// </summary>
        private readonly Dictionary<OpticalFilter, double> _afCompensationForFilters = new Dictionary<OpticalFilter, double>();
        private readonly ICacheService _cacheService;
        private readonly IImagerStatisticsService _statisticsService;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Retry waits in the capture and setup loops go through this rather than sleeping the
        /// thread directly.
        /// </summary>
        private readonly IDelayer _delayer;

        /// <summary>
        /// Null until StartLiveStreaming first runs, and set back to null by StopLiveStreaming, so
        /// at most one server is held at a time.
        /// </summary>
        private JpegStreamServer _streamer;

        public ImagerModule(int id, ICamera camera, Rotating2DArm filterArm, IIlluminator lightSource,
            AfCompensationService afCompensationService, ICacheService cacheService, ICSWLogger logger,
            IImagerStatisticsService statisticsService, ISystemInformationProvider systemInformationProvider,
            ILedPowerSelector ledPowerSelector, IDelayer delayer)
            : base(ModuleType.Imager, id, logger)
        {
            _afCompensationService = afCompensationService;
            _cacheService = cacheService;
            _statisticsService = statisticsService;
            _systemInformationProvider = systemInformationProvider;

            Camera = camera;
            OpticalFilterArm = filterArm;
            LightSource = lightSource;
            LedPowerSelector = ledPowerSelector;

            _delayer = delayer;
        }

        public IIlluminator LightSource { get; }
        public ICamera Camera { get; }
        public Rotating2DArm OpticalFilterArm { get; }
        public ILedPowerSelector LedPowerSelector { get; }
        /// <summary>
        /// Re-read from the cache service on every access, so callers always see the current
        /// settings. RotateChannelTo reads it twice, once for each position map.
        /// </summary>
        public ImagingSettings ImagingSetting => _cacheService.GetImagingSettings();

        /// <summary>
        /// Error codes the module base reports for generic failures and for detection checks.
        /// </summary>
        public override ServiceResponseCode GenericErrorCode => ServiceResponseCode.ImagingFailed;
        public override ServiceResponseCode StillDetectedError => ServiceResponseCode.AnswersIsAlreadyDetected;
        public override ServiceResponseCode NotDetectedError => ServiceResponseCode.NoAnswerOnPlate;

        /// <summary>
        /// After a fault is cleared the module is back in Initialized, not Ready, so Home must run
        /// again before RotateChannelTo will be accepted.
        /// </summary>
        protected override ModuleState StateAfterClearFault => ModuleState.Initialized;
        protected override ModuleState StateOnFault => ModuleState.Fault;

        /// <summary>
        /// Clears arm faults, then LED faults, then turns the LED off. The camera is not touched
        /// here.
        /// </summary>
        protected override void ClearDeviceFaults()
        {
            _logger.LogInfo($"Module, {Name}, Clearing {Name} devices.");

            OpticalFilterArm.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            LightSource.ClearFaults();
            _logger.LogInfo($"Module, {Name}, Faults cleared.");

            // Leaves the LED at 0 % with the max-current limitation still enforced.
            LightSource.SetPowerPercentage(0, false);
            _logger.LogInfo($"Module, {Name}, Turned off.");
        }

        /// <summary>
        /// The cast assumes the light source reports HiPowerLedDiagnosticInfo. Any other diagnostic
        /// type throws InvalidCastException.
        /// </summary>
        protected override DiagnosticInfo GetDiagnosticInfo()
        {
            return new ImagerModuleDiagnosticInfo
            {
                Identifier = Name,
                OpticalFilterArmDiagnostic = OpticalFilterArm.GetDiagnosticInfo(),
                HiPowerLedDiagnostic = (HiPowerLedDiagnosticInfo) LightSource.GetDiagnosticInfo()
            };
        }

        /// <summary>
        /// Motor diagnostics come only from the filter arm. The sequence is copied into a new list.
        /// </summary>
        protected override IList<MotorDiagnosticInfo> GetMotorDiagnostics()
        {
            return OpticalFilterArm.GetDiagnosticInfo().MotorDiagnostics.ToList();
        }

        /// <summary>
        /// Runs the base self test first, then the LED self test, and reports three LED readings.
        /// Each reading is reported as Success whatever its value.
        /// </summary>
        protected override void SelfTest(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            base.SelfTest(progressReport, cancellationToken);

            progressReport.Report(InstrumentTestReport.PreProcess("Imager module Hi Power LED tests"));
            LightSource.SelfTest();
            var diagnosticInfo = (HiPowerLedDiagnosticInfo)LightSource.GetDiagnosticInfo();
            var diagnostics = new[]
            {
                $"{diagnosticInfo.Identifier}: setPowerOutput={diagnosticInfo.PowerOutputInfo}",
                $"{diagnosticInfo.Identifier}: actualPowerOutput={diagnosticInfo.CurrentInfo}",
                $"{diagnosticInfo.Identifier}: ledTemperature={diagnosticInfo.TemperatureInfo}"
            };
            foreach (var diagnostic in diagnostics)
                progressReport.Report(InstrumentTestReport.Success(diagnostic));
        }

        /// <summary>
        /// Homing runs in try/finally, so the arm's homing diagnostics are reported even when Home
        /// throws. The exception still propagates once the reports are sent.
        /// </summary>
        protected override void SelfTestExtended(IProgress<InstrumentTestReport> progressReport, CancellationToken cancelToken)
        {
            try
            {
                Home();
            }
            finally
            {
                var diagnosticInfo = OpticalFilterArm.GetDiagnosticInfo();
                foreach (var diagnotics in diagnosticInfo.MotorDiagnostics)
                {
                    var diagnostics = new[]
                    {
                        $"{diagnotics.Identifier}: homeStatus={diagnotics.HomeStatus}",
                        $"{diagnotics.Identifier}: homeFlag={diagnotics.HomeFlagPosition}",
                        $"{diagnotics.Identifier}: homePos={diagnotics.HomePosition}",
                        $"{diagnotics.Identifier}: posAfterHome={diagnotics.PositionAfterHome}",
                        $"{diagnotics.Identifier}: encoderPos={diagnotics.EncoderPositionAfterHome}"
                    };
                    foreach (string diagnostic in diagnostics)
                        progressReport.Report(InstrumentTestReport.Success(diagnostic));
                }
            }
        }

        /// <summary>
        /// Reports success without checking anything, because this module has no plate sensor.
        /// </summary>
        protected override void SelfTestPlateSensorCheck(IProgress<InstrumentTestReport> progressReport, CancellationToken cancellationToken)
        {
            // this module is not allowed to do this
            progressReport.Report(InstrumentTestReport.Success("Plate sensor is not available in this module"));
        }

        #region IModule Methods
        /// <summary>
        /// Raw capture with whatever camera settings are already applied. There is no retry and no
        /// LED change. It is refused in Fault or Stopped.
        /// </summary>
        public void CaptureImage(out IFrame frame)
        {
            frame = StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() =>
                {
                    return Camera.CaptureImage();
                });
        }

        /// <summary>
        /// Retrying capture that also returns camera information (skipCameraInfo is false). The
        /// tuple from CaptureAction is split into the two out parameters.
        /// </summary>
        public void CaptureImage(out IFrame frame, float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower, out CameraInfo cameraInfo, bool ignoreMaxCurrentLimitation = false)
        {
            var result = StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() =>
                    CaptureAction(gain, durationOfExposure, rotationFlag, binning, false, lightSourcePower,
                        ignoreMaxCurrentLimitation));

            (frame, cameraInfo) = result;
        }

        /// <summary>
        /// Same retrying capture, but skipCameraInfo is true, so no camera query is made and the
        /// null info is discarded. The max-current limitation is always enforced here.
        /// </summary>
        public void CaptureImage(out IFrame frame, float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower)
        {
            var result = StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() =>
                    CaptureAction(gain, durationOfExposure, rotationFlag, binning, true, lightSourcePower));

            (frame, _) = result;
        }

        /// <summary>
        /// Stops and releases any live stream before persisting usage statistics.
        /// </summary>
        public void Dispose()
        {
            StopLiveStreaming();
            _statisticsService.SaveStatistics();
        }

        /// <summary>
        /// Example: the first call for a filter asks the service and stores the result, for
        /// instance 0.12. Later calls for that filter return 0.12 without calling the service.
        /// </summary>
        public double GetAfCompensation(OpticalFilter filter)
        {
            if (!_afCompensationForFilters.TryGetValue(filter, out var compensation))
            {
                return _afCompensationForFilters[filter] = _afCompensationService.GetAfCompensation(filter);
            }
            return compensation;
        }

        public ICollection<OpticalFilter> GetAllSupportedFilters()
        {
            // Supported filters are the keys of the LED position map. Camera positions are not
            // consulted, so a filter with only a camera position is not listed.
            return ImagingSetting.ChannelSetting.LedChannelPositions.Keys;
        }

        public BinningMode GetCaptureBinningMode()
        {
            return StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() => Camera.GetCaptureBinning().BinningMode);
        }

        /// <summary>
        /// Any driver error is logged and rethrown as a ServiceResponseException with
        /// MotorCommunicationError, keeping the original as the inner exception.
        /// </summary>
        public double GetLightSourcePower()
        {
            return StateTransition.Prerequisite
                .Except(ModuleState.Stopped, ModuleState.Fault)
                .Execute(() =>
                {
                    try
                    {
                        return LightSource.GetPowerPercentage();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("Error occurred while retrieving light power source of imager module", ex);
                        throw new ServiceResponseException(
                            "Error occurred while retrieving light power source of imager module",
                            ServiceResponseCode.MotorCommunicationError, ex);
                    }
                });
        }

        /// <summary>
        /// Same wrapping as GetLightSourcePower, but returns the light source's GetPower reading
        /// instead of the percentage.
        /// </summary>
        public double GetLightSourcePowerInAmperes()
        {
            return StateTransition.Prerequisite
                .Except(ModuleState.Stopped, ModuleState.Fault)
                .Execute(() =>
                {
                    try
                    {
                        return LightSource.GetPower();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("Error occurred while retrieving light power source of imager module", ex);
                        throw new ServiceResponseException(
                            "Error occurred while retrieving light power source of imager module",
                            ServiceResponseCode.MotorCommunicationError, ex);
                    }
                });
        }

        /// <summary>
        /// Enum.TryParse is case-sensitive and also accepts numeric strings. A name that fails to
        /// parse returns default(OpticalFilter), the enum's zero value, rather than throwing.
        /// </summary>
        public OpticalFilter GetOpticalFilter(string filterName)
        {
            return Enum.TryParse(filterName, out OpticalFilter result)
                ? result
                : default;
        }

        /// <summary>
        /// Allowed only from Initialized or Ready. The module is in Homing during the move and ends
        /// in Ready. Arm errors are wrapped with Server_OtherDeviceErrorOccurred.
        /// </summary>
        public void Home()
        {
            StateTransition.Prerequisite
                .Any(ModuleState.Initialized, ModuleState.Ready)
                .Begin(ModuleState.Homing)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        OpticalFilterArm.Home();
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException("Error occurred when homing imager module",
                           ServiceResponseCode.Server_OtherDeviceErrorOccurred, ex);
                    }
                });
        }

        /// <summary>
        /// Initializes the arm, then the LED, then the camera. The first failure stops the
        /// sequence, which is logged and wrapped as Server_ModuleInitializationFailed.
        /// </summary>
        public void Initialize()
        {
            StateTransition.Prerequisite
                .Any(ModuleState.Stopped)
                .Begin(ModuleState.Initialized)
                .Execute(() =>
                {
                    try
                    {
                        OpticalFilterArm.Initialize();
                        LightSource.Initialize();
                        Camera.Initialize();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("Error occurred when initializing imager module", ex);
                        throw new ServiceResponseException("Error occurred when initializing imager module",
                            ServiceResponseCode.Server_ModuleInitializationFailed, ex);
                    }
                });
        }

        /// <summary>
        /// Moves both axes to the same filter channel.
        /// </summary>
        public Dictionary<ArmAxes, DateTime> RotateLedAndCamFilterTo(OpticalFilter channel)
        {
            var filterSet = new OpticalFilterPair { Led = channel, Camera = channel };
            return RotateChannelTo(filterSet);
        }

        /// <summary>
        /// Lets the LED and camera axes be set to different filters.
        /// </summary>
        public Dictionary<ArmAxes, DateTime> RotateChannelTo(OpticalFilter ledChannel, OpticalFilter camChannel)
        {
            var filterSet = new OpticalFilterPair { Led = ledChannel, Camera = camChannel };
            return RotateChannelTo(filterSet);
        }

        /// <summary>
        /// The position lookups run before the state check. An unknown filter therefore throws
        /// KeyNotFoundException from the dictionary indexer, unwrapped, before any state change.
        /// </summary>
        public Dictionary<ArmAxes, DateTime> RotateChannelTo(OpticalFilterPair pair)
        {
            var ledPFilterPosition = ImagingSetting.ChannelSetting.LedChannelPositions[pair.Led];
            var cameraFilterPosition = ImagingSetting.ChannelSetting.CamChannelPositions[pair.Camera];
            // Starts empty and is replaced inside the transition by the arm's per-axis completion
            // times.
            var filterSetTimes = new Dictionary<ArmAxes, DateTime>();

            StateTransition.Prerequisite
                .Any(ModuleState.Ready)
                .Begin(ModuleState.Busy)
                .End(ModuleState.Ready)
                .Execute(() =>
                {
                    try
                    {
                        // The two NaN arguments and false are passed to the arm unchanged
                        // alongside the two target positions.
                        filterSetTimes =
                            OpticalFilterArm.MoveRotational(ledPFilterPosition, cameraFilterPosition, double.NaN,
                                double.NaN, false);
                        // Filter usage is counted only after MoveRotational returns without
                        // throwing.
                        _statisticsService.IncrementFilterUsage(pair.Led, pair.Camera);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException("Error occurred when rotating imager channel", ex);
                        throw new ServiceResponseException("Error occurred when rotating imager channel",
                            ServiceResponseCode.Server_FilterArmMovementFailed, ex);
                    }
                });
            return filterSetTimes;
        }

        public void SetCaptureBinning(Binning binning)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() => Camera.SetCaptureBinning(binning.Level, binning.Mode));
        }

        /// <summary>
        /// Min and Max are nudged 0.001 inside the limits. Example: with limits 0.01 and 2.0, Min
        /// sets 0.011 and Max sets 1.999. Any other direction value does nothing.
        /// </summary>
        public void SetCaptureExposure(SpinCameraParamDirection direction)
        {
            switch (direction)
            {
                case SpinCameraParamDirection.Min:
                    SetCameraCaptureExposure(MinExposureDuration + 0.001);
                    break;
                case SpinCameraParamDirection.Max:
                    SetCameraCaptureExposure(MaxExposureDuration - 0.001);
                    break;
                case SpinCameraParamDirection.Default:
                    SetCameraCaptureExposure(ExposureDuration);
                    break;
            }
        }

        /// <summary>
        /// Both bounds are inclusive, and the check runs before the state prerequisite, so an
        /// out-of-range value throws even in Stopped.
        /// </summary>
        public void SetCaptureExposure(double exposure)
        {
            if (exposure < MinExposureDuration || exposure > MaxExposureDuration)
            {
                throw new ServiceResponseException($"Exposure : {exposure} is out of range.",
                    ServiceResponseCode.Server_InvalidParameterForImage);
            }

            SetCameraCaptureExposure(exposure);
        }

        /// <summary>
        /// Inclusive range check done before the state check. It uses
        /// Server_InvalidParameterFormatImage, a different code from the exposure check.
        /// </summary>
        public void SetCaptureGain(double gain)
        {
            if (gain < MinGain || gain > MaxGain)
            {
                throw new ServiceResponseException($"Gain : {gain} is out of range.",
                    ServiceResponseCode.Server_InvalidParameterFormatImage);
            }

            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() => Camera.SetCaptureGain(gain));
        }

        /// <summary>
        /// Only Stopped is refused, so the LED can still be set, for example to zero, while the
        /// module is in Fault. Driver errors are wrapped as MotorCommunicationError.
        /// </summary>
        public void SetLightSourcePower(double relativePower, bool ignoreMaxCurrentLimitation = false)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Stopped)
                .Execute(() =>
                {
                    try
                    {
                        LightSource.SetPowerPercentage(relativePower, ignoreMaxCurrentLimitation);
                    }
                    catch (Exception ex)
                    {
                        throw new ServiceResponseException("Error occurred when setting light power source of imager module",
                            ServiceResponseCode.MotorCommunicationError, ex);
                    }
                });
        }

        public void SetRotationFlag(RotationFlag rotationFlag)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() => Camera.SetRotationFlag(rotationFlag));
        }

        /// <summary>
        /// The server is built only on the first call, with that call's callback. While it exists,
        /// later calls reuse it and only pass the new port to Start.
        /// </summary>
        public void StartLiveStreaming(int port, Action<IFrame, string> saveFrameCallback)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() =>
                {
                    if (_streamer == null)
                        _streamer = new JpegStreamServer(Camera, _logger, _systemInformationProvider,
                            saveFrameCallback);
                    _streamer.Start(port);
                });
        }

        /// <summary>
        /// Allowed in Fault as well and does nothing when no server exists. The reference is
        /// cleared after Dispose, so the next start builds a new server.
        /// </summary>
        public void StopLiveStreaming()
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Stopped)
                .Execute(() =>
                {
                    if (_streamer == null) return;
                    _streamer.Stop();
                    _streamer.Dispose();
                    _streamer = null;
                });
        }

        /// <summary>
        /// Applies camera parameters and LED power through the same 5-attempt retry loop used for
        /// capture.
        /// </summary>
        public void SetupCameraParameters(float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower, bool ignoreMaxCurrentLimitation = false)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() =>
                    SetupCameraParametersAction(gain, durationOfExposure, rotationFlag, binning,
                        lightSourcePower, ignoreMaxCurrentLimitation));
        }

        public void SaveStatistics()
        {
            _statisticsService.SaveStatistics();
        }

        public void IncrementModuleUsageCount()
        {
            _statisticsService.IncrementModuleUsageCount();
        }

        public void UpdateCalibrationDate()
        {
            _statisticsService.UpdateCalibrationDate();
        }
        #endregion

        /// <summary>
        /// Attempts i = 0..4. The first attempt uses the current camera setup. Each failure shuts
        /// the camera down, sets the LED to 0, logs, and waits 5000 ms. The next attempt then
        /// reinitializes the camera and reapplies gain, exposure, rotation, binning and LED power
        /// before capturing. At most four waits, 20 s in total, occur before the last attempt.
        /// </summary>
        private (IFrame frame, CameraInfo camInfo) CaptureAction(float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, bool skipCameraInfo, double lightSourcePower, bool ignoreMaxCurrentLimitation = false)
        {
            const int maxRetry = 5;
            const int retryDelayInMillis = 5000;
            var needReinitialize = false;

            for (var i = 0; i < maxRetry; i++)
            {
                try
                {
                    if (needReinitialize)
                    {
                        Camera.Initialize();
                        SetupCameraParametersInternal(gain, durationOfExposure, rotationFlag, binning);
                        SetLightSourcePower(lightSourcePower, ignoreMaxCurrentLimitation);
                    }

                    // Camera info is read before the capture so both come from the same attempt.
                    var cameraInfo = skipCameraInfo ? null : Camera.GetCameraInformation();
                    var frame = Camera.CaptureImage();
                    return (frame, cameraInfo);
                }
                catch (Exception e)
                {
                    // Shutdown errors are swallowed by CameraShutdownSafe. An exception from
                    // SetLightSourcePower here, though, leaves the catch block and ends the loop.
                    CameraShutdownSafe();
                    SetLightSourcePower(0, false);
                    var parameter = $"Gain: {gain:F2}, Duration: {durationOfExposure:F2}, Rotation: {rotationFlag}, Binning: {binning}";
                    var message = "An error occurred while capturing image: " + parameter + ".";
                    // True only on the fifth attempt (i == 4). The new Exception carries the
                    // original message text but not the original exception object.
                    if (i >= maxRetry - 1)
                    {
                        _logger.LogError(message + " No more retry.", e);
                        throw new Exception(message + " " + e.Message);
                    }
                    _logger.LogError(message + " Retrying...", e);
                    _delayer.ThreadSleep(retryDelayInMillis);
                    needReinitialize = true;
                }
            }

            // Reached by no path, since each iteration returns or throws on the last attempt. It
            // exists because the method must end in a return or throw.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// State-checked exposure setter with no range check of its own. The public overloads do
        /// the validation.
        /// </summary>
        private void SetCameraCaptureExposure(double exposure)
        {
            StateTransition.Prerequisite
                .Except(ModuleState.Fault, ModuleState.Stopped)
                .Execute(() => Camera.SetCaptureExposure(exposure));
        }
        
        
        /// <summary>
        /// Unlike CaptureAction, parameters are applied on every attempt, and LED power only on
        /// retries. After the fifth failure the original exception is rethrown with its stack
        /// intact.
        /// </summary>
        private void SetupCameraParametersAction(float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower, bool ignoreMaxCurrentLimitation)
        {
            const int maxRetry = 5;
            const int retryDelayInMillis = 5000;
            var needReinitialize = false;

            for (var i = 0; i < maxRetry; i++)
            {
                try
                {
                    if (needReinitialize)
                    {
                        Camera.Initialize();
                        SetLightSourcePower(lightSourcePower, ignoreMaxCurrentLimitation);
                    }
                    // Range errors raised here are caught by the loop too. An invalid gain or
                    // exposure therefore triggers shutdown and retries before it reaches the
                    // caller.
                    SetupCameraParametersInternal(gain, durationOfExposure, rotationFlag, binning);
                    return;
                }
                catch (Exception e)
                {
                    CameraShutdownSafe();
                    SetLightSourcePower(0, false);
                    if (i >= maxRetry - 1)
                    {
                        _logger.LogError("An error occurred while capturing image, No more retry.", e);
                        throw;
                    }
                    _logger.LogError("An error occurred while capturing image, Retry imaging capture image.", e);
                    _delayer.ThreadSleep(retryDelayInMillis);
                    needReinitialize = true;
                }
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Limits are read from the camera at call time, not taken from the module's exposure and
        /// gain properties. The settings are applied in the order binning, gain, exposure,
        /// rotation.
        /// </summary>
        private void SetupCameraParametersInternal(float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning)
        {
            //check the optimum gains&duration of camera
            var exposureMin = Camera.GetMinCaptureExposure();
            var exposureMax = Camera.GetMaxCaptureExposure();
            if (durationOfExposure < exposureMin || durationOfExposure > exposureMax)
            {
                throw new ServiceResponseException($"Exposure: {durationOfExposure} is out of range min:{exposureMin}-max:{exposureMax}.",
                    ServiceResponseCode.Server_InvalidParameterForImage);
            }

            var gainMin = Camera.GetMinCaptureGain();
            var gainMax = Camera.GetMaxCaptureGain();
            if (gain < gainMin || gain > gainMax)
            {
                throw new ServiceResponseException($"Gain: {gain} is out of range min:{gainMin}-max:{gainMax}.",
                    ServiceResponseCode.Server_InvalidParameterFormatImage);
            }

            Camera.SetCaptureBinning(binning.Level, binning.Mode);
            Camera.SetCaptureGain(gain);
            Camera.SetCaptureExposure(durationOfExposure);
            Camera.SetRotationFlag(rotationFlag);
        }
        
        /// <summary>
        /// Used in retry cleanup so that a failing shutdown does not mask the original capture
        /// error. The failure is only logged.
        /// </summary>
        private void CameraShutdownSafe()
        {
            try
            {
                Camera.Shutdown();
            }
            catch (Exception e)
            {
                _logger.LogError("Error", e);
            }
        }

        /// <summary>
        /// A missing or unparseable version string yields new Version(), i.e. 0.0.
        /// </summary>
        private Version GetCameraVersion()
        {
            Camera.GetVersion(out string version);
            return Version.TryParse(version, out var result) ? result : new Version();
        }

        /// <summary>
        /// Shuts down the LED, then the arm, then the camera, with no handling, so an exception
        /// stops the later shutdowns.
        /// </summary>
        private void ShutdownDependency()
        {
            LightSource.Shutdown();
            OpticalFilterArm.Shutdown();
            Camera.Shutdown();
        }
    }
}
