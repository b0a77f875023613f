/*
 * Exposes a sensor's latest reading as a struct of the chosen type or as a double, with
 * diagnostics and change notification.
 */
using System;
using Talbetra.Flash.Driver.Diagnostics;

namespace Talbetra.Flash.Driver.Sensor;

public interface ISensorValueType<TReturnType> where TReturnType : struct
{
    event EventHandler<TReturnType> ReadingChanged;

    TReturnType GetCurrentReading();
    double GetCurrentReadingValue();
    SensorDiagnosticInfo GetDiagnosticInfo();
}
