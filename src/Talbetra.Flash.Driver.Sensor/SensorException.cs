using System;

namespace Talbetra.Flash.Driver.Sensor;

/// <summary>
///     A sensor could not be read.
/// </summary>
public class SensorException : Exception
{
    public SensorException(string message, SensorError errorType) : base(message)
    {
        ErrorType = errorType;
    }

    public SensorError ErrorType { get; }
}
