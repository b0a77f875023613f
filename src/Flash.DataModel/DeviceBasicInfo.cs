/*
 * Gives a device's identifier together with its version, serial number and hardware version, each
 * read lazily through a getter supplied at creation. A value is fetched on first access and cached
 * once it is valid. A getter that throws is logged through the logger and retried on the next
 * access. Failed string reads come back as "ERR", and a failed hardware version comes back as -1.
 * Instances are built only through Create.
 */
using System;
using Talbetra.Flash.Common.Logger;

namespace Flash.DataModel;

public sealed class DeviceBasicInfo
{
    private readonly Func<int> _hardwareVersionGetter;
    private readonly Func<string> _serialNumberGetter;
    private readonly Func<Version> _versionGetter;
    private readonly ICSWLogger _logger;
    private string _serialNumber;
    private Version _version;
    /// <summary>
    /// -1 means not read yet, so a getter that returns -1 is called again on each access.
    /// </summary>
    private int _hardwareVersion = -1;

    private DeviceBasicInfo(string id, Func<Version> versionGetter, Func<string> serialNumberGetter,
        Func<int> hardwareVersionGetter, ICSWLogger logger)
    {
        Identifier = id;
        _versionGetter = versionGetter;
        _serialNumberGetter = serialNumberGetter;
        _hardwareVersionGetter = hardwareVersionGetter;
        _logger = logger;
    }

    public string Identifier { get; }

    public int HardwareVersion
    {
        get
        {
            if (_hardwareVersion != -1)
            {
                return _hardwareVersion;
            }

            try
            {
                // If this throws, the field keeps -1 and that is what the property returns.
                _hardwareVersion = _hardwareVersionGetter();
            }
            catch (Exception e)
            {
                _logger.LogException(e.Message, e);
            }

            return _hardwareVersion;
        }
    }


    public string SerialNumber
    {
        get
        {
            if (_serialNumber != null)
            {
                return _serialNumber;
            }

            try
            {
                _serialNumber = _serialNumberGetter();
            }
            catch (Exception e)
            {
                _logger.LogException(e.Message, e);
            }

            // A getter that throws or returns null leaves nothing cached, so "ERR" is returned and
            // the getter runs again next time.
            return _serialNumber ?? "ERR";
        }
    }

    public string Version
    {
        get
        {
            if (_version != null)
            {
                return _version.ToString();
            }

            try
            {
                _version = _versionGetter();
            }
            catch (Exception e)
            {
                _logger.LogException(e.Message, e);
            }

            // Only a non-null Version is cached. Its ToString is produced again on each read.
            return _version?.ToString() ?? "ERR";
        }
    }

    public static DeviceBasicInfo Create(string id, Func<Version> versionGetter, Func<string> serialNumberGetter,
        Func<int> hardwareVersionGetter, ICSWLogger logger)
    {
        return new DeviceBasicInfo(id, versionGetter, serialNumberGetter, hardwareVersionGetter, logger);
    }
}
