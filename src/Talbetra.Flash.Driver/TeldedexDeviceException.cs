using System;

namespace Talbetra.Flash.Driver;

/// <summary>
///     A Teldedex controller board answered a command with an error result.
/// </summary>
public class TeldedexDeviceException : Exception
{
    public TeldedexDeviceException(string message, int resultCode) : base(message)
    {
        ResultCode = resultCode;
    }

    public int ResultCode { get; }
}

/// <summary>
///     A command could not be sent to a Teldedex controller board.
/// </summary>
public class TeldedexDeviceUnableToSendException : TeldedexDeviceException
{
    public TeldedexDeviceUnableToSendException(string message, int resultCode) : base(message, resultCode)
    {
    }
}
