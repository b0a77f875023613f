using System;

namespace Talbetra.Flash.Driver.Motor;

/// <summary>
///     A motor refused or failed a command.
/// </summary>
public class MotorException : Exception
{
    public MotorException(string message, MotorErrorCode errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public MotorErrorCode ErrorCode { get; }
}
