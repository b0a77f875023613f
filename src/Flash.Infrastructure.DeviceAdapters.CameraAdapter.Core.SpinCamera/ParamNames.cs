/*
 * Names of camera parameters, collected as constants so that code in this namespace spells each
 * one the same way, together with the two pixel formats it distinguishes. Each value matches its
 * constant's name except BlueColor and RedColor, whose values are just "Blue" and "Red".
 */
namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.SpinCamera;

internal static class ParamNames
{
    public const string BalanceRatio = "BalanceRatio";
    public const string BalanceRatioSelector = "BalanceRatioSelector";
    public const string BinningHorizontal = "BinningHorizontal";
    public const string BinningHorizontalMode = "BinningHorizontalMode";
    public const string BinningVertical = "BinningVertical";
    public const string BinningVerticalMode = "BinningVerticalMode";
    public const string BlackLevel = "BlackLevel";
    public const string SharpeningEnable = "SharpeningEnable";
    public const string SharpeningAuto = "SharpeningAuto";
    public const string Sharpening = "Sharpening";
    public const string SharpeningThreshold = "SharpeningThreshold";
    public const string BlueColor = "Blue";
    public const string DeviceFirmwareVersion = "DeviceFirmwareVersion";
    public const string DeviceModelName = "DeviceModelName";
    public const string DeviceSerialNumber = "DeviceSerialNumber";
    public const string ExposureTime = "ExposureTime";
    public const string Gain = "Gain";
    public const string Gamma = "Gamma";
    public const string Height = "Height";
    public const string RedColor = "Red";
    public const string Width = "Width";
    public const string DeviceTemperature = "DeviceTemperature";
    public const string DeviceVendorName = "DeviceVendorName";
    public const string SensorDescription = "SensorDescription";
    public const string DeviceUptime = "DeviceUptime";
    public const string PowerSupplyVoltage = "PowerSupplyVoltage";
}

/// <summary>
/// With no explicit values, Mono8 is 0 and BayerRG8 is 1, so adding a member anywhere but the end
/// changes those numbers.
/// </summary>
internal enum SpinCameraPixelFormat
{
    Mono8,
    BayerRG8
}
