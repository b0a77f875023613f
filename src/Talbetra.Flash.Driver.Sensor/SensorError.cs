/*
 * Classifies sensor failures with fixed integer values starting at zero.
 */
namespace Talbetra.Flash.Driver.Sensor;

public enum SensorError
{
    ReadError = 0,
    ReadOutValueError = 1,
    GenericError = 2
}
