/*
 * Defines the imager's contract: the light source, the camera, the two-wheel optical filter arm
 * and the LED power selector, with the camera's exposure and gain limits and the capture, filter
 * rotation, light power and live streaming commands. The module also carries statistics, homing,
 * self-test and disposal through the inherited interfaces. On the shown ImagerModule, the filter
 * arm's X motor is the LED wheel and its Y motor the camera wheel. The filter rotation calls
 * return a time per moved axis, keyed by ArmAxes.
 */
using System;
using System.Collections.Generic;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.DataModel.Profile;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Illuminator;

namespace Flash.Module.Imager
{
    /// <summary>
    /// The imager: the camera, the LED and camera filter wheels and the light source.
    /// </summary>
    public interface IImagerModule : IModuleWithStatistics<ModuleState>, IModuleWithHome, ISelfTestModule, IDisposable
    {
        IIlluminator LightSource { get; }
        ICamera Camera { get; }
        Rotating2DArm OpticalFilterArm { get; }
        ILedPowerSelector LedPowerSelector { get; }
        ImagingSettings ImagingSetting { get; }
        ServiceResponseCode GenericErrorCode { get; }
        double MinExposureDuration { get; }
        double MaxExposureDuration { get; }
        double MinGain { get; }
        double MaxGain { get; }
        double ExposureDuration { get; }

        void CaptureImage(out IFrame frame);

        /// <summary>
        /// The fullest capture overload: it also returns the camera's information, and
        /// liveStreamTrigger is false unless a caller sets it.
        /// </summary>
        void CaptureImage(out IFrame frame, float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower, out CameraInfo cameraInfo, bool liveStreamTrigger = false);

        void CaptureImage(out IFrame frame, float gain, float durationOfExposure, RotationFlag rotationFlag,
            Binning binning, double lightSourcePower);

        double GetAfCompensation(OpticalFilter filter);
        ICollection<OpticalFilter> GetAllSupportedFilters();
        BinningMode GetCaptureBinningMode();
        double GetLightSourcePower();
        double GetLightSourcePowerInAmperes();
        OpticalFilter GetOpticalFilter(string filterName);
        void Initialize();
        /// <summary>
        /// Turns both wheels to the same filter, while RotateChannelTo can put the LED wheel and
        /// the camera wheel on different filters.
        /// </summary>
        Dictionary<ArmAxes, DateTime> RotateLedAndCamFilterTo(OpticalFilter channel);
        Dictionary<ArmAxes, DateTime> RotateChannelTo(OpticalFilter ledChannel, OpticalFilter camChannel);
        Dictionary<ArmAxes, DateTime> RotateChannelTo(OpticalFilterPair pair);
        void SetCaptureBinning(Binning binning);
        void SetCaptureExposure(SpinCameraParamDirection direction);
        void SetCaptureExposure(double exposure);
        void SetCaptureGain(double gain);
        /// <summary>
        /// By default the light source's maximum current limit is kept; only a caller passing true
        /// asks to go past it.
        /// </summary>
        void SetLightSourcePower(double relativePower, bool ignoreMaxCurrentLimitation = false);
        void SetRotationFlag(RotationFlag rotationFlag);
        void StartLiveStreaming(int port, Action<IFrame, string> saveFrameCallback);
        void StopLiveStreaming();

        /// <summary>
        /// Takes the same parameters as the capture overloads but captures no frame.
        /// </summary>
        void SetupCameraParameters(float gain, float durationOfExposure, RotationFlag rotationFlag, Binning binning,
            double lightSourcePower, bool ignoreMaxCurrentLimitation = false);

        void Shutdown();
    }
}
