using System;
using Talbetra.Flash.Driver.Motor;

namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     A motor of an arm failed; <see cref="ErrCode" /> is the motor's error.
/// </summary>
public class ArmException : Exception
{
    public ArmException(string message, MotorErrorCode errCode, Exception innerException)
        : base(message, innerException)
    {
        ErrCode = errCode;
    }

    public MotorErrorCode ErrCode { get; }
}
