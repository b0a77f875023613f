using System;
using Flash.Common.ServiceResponse;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Sensor;

/// <summary>
///     A plate detection sensor: tells whether a plate is there. A failed reading is reported as
///     <see cref="ErrorOccurred" /> and thrown as a <see cref="ServiceResponseException" />.
/// </summary>
public class DetectionSensor
{
    private readonly ICSWLogger _logger;

    public DetectionSensor(ISensorValueType<bool> sensor, ICSWLogger logger)
    {
        BaseSensor = sensor;
        _logger = logger;
        BaseSensor.ReadingChanged += (_, reading) => ReadingChanged?.Invoke(this, reading);
    }

    public event EventHandler<ServiceResponseCode> ErrorOccurred;

    public event EventHandler<bool> ReadingChanged;

    public ISensorValueType<bool> BaseSensor { get; }

    public bool IsDetected()
    {
        try
        {
            return BaseSensor.GetCurrentReading();
        }
        catch (Exception e)
        {
            const ServiceResponseCode code = ServiceResponseCode.Server_OtherDeviceErrorOccurred;
            _logger.LogException("Error occurred while reading the plate detection sensor", e);
            ErrorOccurred?.Invoke(this, code);
            throw new ServiceResponseException("Error occurred while reading the plate detection sensor", code, e);
        }
    }

    /// <summary>
    ///     The measured value (time-of-flight distance).
    /// </summary>
    public double GetCurrentReadingValue() => BaseSensor.GetCurrentReadingValue();

    public SensorDiagnosticInfo GetDiagnosticInfo() => BaseSensor.GetDiagnosticInfo();
}
