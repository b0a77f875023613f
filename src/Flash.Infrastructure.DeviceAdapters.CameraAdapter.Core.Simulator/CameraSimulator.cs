/*
 * Implements ICamera with no hardware: identity strings, limits and diagnostics are fixed values,
 * and each captured frame is a new zero-filled buffer sized from the current binned width and
 * height. Settings live in fields guarded by _lock. StartLiveStreaming starts a background thread
 * that loops on CaptureImage and passes each frame to the caller's callback. The loop ends when
 * StopLiveStreaming clears the running flag and interrupts the thread.
 */
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Settings;


namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.Simulator;

internal class CameraSimulator : ICamera
{
    /// <summary>
    /// Returned by GetCaptureGamma and reported in GetCameraInformation; nothing changes it.
    /// </summary>
    private const double GAMMA = 2.2;

    /// <summary>
    /// Guards the settings and the running flag. C# locks are re-entrant, so StartLiveStreaming can
    /// call the locked setters while it already holds this lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly int _bitPerPixel;
    private readonly int _maxWidth;
    private readonly int _maxHeight;

    private TriggerMode _triggerMode;
    private bool _isInitialized;
    private int _width, _height;
    private RotationFlag _rotationFlag;
    private uint _binningLevel;
    private double _exposure;
    private double _gain;

    /// <summary>
    /// Volatile so that the worker's loop sees the false that StopLiveStreaming writes from another
    /// thread.
    /// </summary>
    private volatile bool _freeRunCaptureThreadRunning;
    private Thread? _freeRunCaptureThread;

    /// <summary>
    /// Starts unbinned at full sensor size with trigger off and not initialized; exposure and gain
    /// keep their default of 0.
    /// </summary>
    public CameraSimulator(CameraSettings setting)
    {
        _triggerMode = TriggerMode.Off;
        _isInitialized = false;
        _bitPerPixel = setting.BitPerPixel;
        _binningLevel = 1;
        _maxWidth = _width = setting.MaxWidth;
        _maxHeight = _height = setting.MaxHeight;
    }

    #region Common

    public void GetVersion(out string version) => version = "N/A";

    public void GetVersions(out string driverVersion, out string firmwareVersion)
    {
        driverVersion = "N/A";
        firmwareVersion = "N/A";
    }

    /// <summary>
    /// Only flips the flag; a repeated call is a no-op, and Shutdown below mirrors this.
    /// </summary>
    public void Initialize()
    {
        lock (_lock)
        {
            if (_isInitialized)
                return;

            _isInitialized = true;
        }
    }

    public void Shutdown()
    {
        lock (_lock)
        {
            if (!_isInitialized)
                return;

            _isInitialized = false;
        }
    }

    private string GetDeviceSerialNumber() => "SIM_SERIAL_NUMBER";

    private string GetVendorName() => "RALSATRA";

    private string GetDeviceFirmwareVersion() => "0.0.0.0";

    private string GetSensorDescription() => "SIM_SENSOR";

    private string GetDeviceModelName() => "SIMULATOR_CAMERA";

    #endregion

    #region Capture

    private double GetCaptureGamma()
    {
        lock (_lock)
            return GAMMA;
    }

    public double GetCaptureExposure()
    {
        lock (_lock)
            return _exposure;
    }
    
    public double GetCaptureGain()
    {
        lock (_lock)
            return _gain;
    }

    public TriggerMode GetTriggerMode()
    {
        lock (_lock)
            return _triggerMode;
    }

    /// <summary>
    /// The stored flag is copied into every frame built by CaptureImage.
    /// </summary>
    public void SetRotationFlag(RotationFlag rotationFlag) => _rotationFlag = rotationFlag;

    /// <summary>
    /// Size uses integer division, so a 2048x1536 maximum at level 4 gives 512x384, and level 0
    /// throws DivideByZeroException; the mode argument is ignored.
    /// </summary>
    public void SetCaptureBinning(uint level, BinningMode mode)
    {
        lock (_lock)
        {
            _binningLevel = level;
            var nl = (long)level;
            _width = (int)(_maxWidth / nl);
            _height = (int)(_maxHeight / nl);
        }
    }

    public uint GetCaptureBinningLevel()
    {
        lock (_lock)
            return _binningLevel;
    }

    private BlackLevels GetBlackLevel()
    {
        return new BlackLevels
        {
            AnalogBlackLevel = 0.1,
            AnalogBlackLevelRaw = 1,

            BlackLevel = 0.2,

            DigitalBlackLevel = 0.3,
            DigitalBlackLevelRaw = 2,
        };
    }

    private Sharpening GetSharpening()
    {
        return new Sharpening
        {
            SharpeningValue = double.NaN,
            SharpeningThreshold = double.NaN,
            IsSharpeningAuto = false,
            IsSharpeningEnable = false,
        };
    }

    private double GetExposureTime()
        => _exposure;

    /// <summary>
    /// The mode is always reported as Average, whatever was passed to SetCaptureBinning.
    /// </summary>
    public ImageBinning GetCaptureBinning()
    {
        lock (_lock)
        {
            return new ImageBinning
            {
                BinningLevel = _binningLevel,
                BinningMode = BinningMode.Average,
            };
        }
    }

    public void SetCaptureExposure(double exposureMiliSecond)
    {
        lock (_lock)
            _exposure = exposureMiliSecond;
    }

    public void SetCaptureGain(double gain)
    {
        lock (_lock)
            _gain = gain;
    }

    /// <summary>
    /// Does nothing if streaming is already running. Otherwise it marks the camera initialized and
    /// overwrites binning (4), exposure (33.3), gain (0.13) and trigger mode before starting the
    /// worker. The callback reaches the worker as the thread start argument.
    /// </summary>
    public void StartLiveStreaming(CaptureComplete freeRunCaptureComplete)
    {
        lock (_lock)
        {
            if (_freeRunCaptureThreadRunning)
                return;

            if (!_isInitialized)
            {
                _isInitialized = true;
            }

            SetCaptureBinning(4, BinningMode.Average);
            SetCaptureExposure(33.3);
            SetCaptureGain(0.13);
            _triggerMode = TriggerMode.Off;

            _freeRunCaptureThreadRunning = true;
            _freeRunCaptureThread = new Thread(FreeRunCaptureThreadWorker);
            _freeRunCaptureThread.Start(freeRunCaptureComplete);
        }
    }

    /// <summary>
    /// The flag is cleared under the lock, but the join happens after the lock is released: the
    /// worker needs _lock inside CaptureImage, so joining while holding it would stall the worker.
    /// Interrupt wakes the worker out of the sleep in CaptureImage.
    /// </summary>
    public void StopLiveStreaming()
    {
        lock (_lock)
        {
            if (!_freeRunCaptureThreadRunning)
                return;

            _freeRunCaptureThreadRunning = false;
        }

        if (_freeRunCaptureThread is not null)
        {
            _freeRunCaptureThread.Interrupt();
            if (!_freeRunCaptureThread.Join(1000))
                _freeRunCaptureThread.Abort();
        }

        _freeRunCaptureThread = null;
    }

    /// <summary>
    /// Holds _lock through a 33 ms sleep, so settings calls from other threads wait for each
    /// capture to finish. The start and end timestamps bracket that sleep, and the frame data is a
    /// fresh zero-filled array of the size DefaultFrame reports.
    /// </summary>
    public IFrame CaptureImage()
    {
        lock (_lock)
        {
            var frameIn = DateTime.UtcNow;
            Thread.Sleep(33);
            var size = DefaultFrame.GetMemoryRequirement(_width, _height, _bitPerPixel);
            var data = new byte[size];
            var frameOut = DateTime.UtcNow;
            return new DefaultFrame(
                data, _width, _height, _bitPerPixel,rotationFlag: _rotationFlag,
                imageCapturingStartTime: frameIn, imageCapturingEndTime: frameOut,
                shutterInMicroseconds: GetExposureTime(),
                gain: GetCaptureGain(),
                blackLevels: GetBlackLevel(),
                sharpening: GetSharpening());
        }
    }

    /// <summary>
    /// Fixed limits; SetCaptureExposure and SetCaptureGain do not check values against them.
    /// </summary>
    public double GetMinCaptureExposure() => 0.062;

    public double GetMaxCaptureExposure() => 8147.311;

    public double GetMinCaptureGain() => 0;

    public double GetMaxCaptureGain() => 47.4933;

    #endregion

    public void GetSerialNumber(out string serialNumber) => serialNumber = "N/A";

    /// <summary>
    /// Temperature, uptime and voltage are constants; only gamma, black levels, sharpening and
    /// binning come from the helper methods.
    /// </summary>
    public CameraInfo GetCameraInformation()
    {
        return new CameraInfo
        {
            Gamma = GetCaptureGamma(),
            BlackLevels = GetBlackLevel(),
            DeviceTemperature = 36.6,
            DeviceUptime = 2222,
            PowerSupplyVoltage = 45,
            Binning = GetCaptureBinning(),
            Sharpening = GetSharpening(),
            DeviceSerialNumber = GetDeviceSerialNumber(),
            DeviceVendorName = GetVendorName(),
            DeviceFirmwareVersion = GetDeviceFirmwareVersion(),
            SensorDescription = GetSensorDescription(),
            DeviceModelName = GetDeviceModelName()
        };
    }


    /// <summary>
    /// Expects the CaptureComplete passed to Thread.Start. Each pass captures a frame and calls the
    /// callback on this thread, then checks the flag again. A ThreadInterruptedException raised by
    /// StopLiveStreaming ends the loop quietly.
    /// </summary>
    private void FreeRunCaptureThreadWorker(object? obj)
    {
        var freeRunCaptureComplete = (CaptureComplete?)obj;
        if (freeRunCaptureComplete is null)
            throw new ArgumentNullException(nameof(FreeRunCaptureThreadWorker)+".obj is not "+nameof(CaptureComplete));

        try
        {
            while(_freeRunCaptureThreadRunning)
            {
                freeRunCaptureComplete.Invoke(CaptureImage());
                Thread.Yield();
            }
        }
        catch (ThreadInterruptedException)
        {
        }
    }
}
