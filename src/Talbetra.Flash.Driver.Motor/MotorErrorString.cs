/*
 * Maps a MotorErrorCode to text shown to a user. Codes without a text of their own fall back to
 * "Motor error: " followed by the code.
 */
namespace Talbetra.Flash.Driver.Motor;

public static class MotorErrorString
{
    /// <summary>
    ///     The text shown to a user for a motor error.
    /// </summary>
    public static string GetFriendlyErrorString(MotorErrorCode errorCode)
    {
        // MoveInProgress and Busy share one text. A numeric value outside the enum appears as its
        // number in the fallback text.
        return errorCode switch
        {
            MotorErrorCode.None => "No error",
            MotorErrorCode.LowerLimit => "Target position is below the lower travel limit",
            MotorErrorCode.UpperLimit => "Target position is above the upper travel limit",
            MotorErrorCode.NotInitialized => "Motor is not initialized",
            MotorErrorCode.StallError => "Motor stalled",
            MotorErrorCode.CommunicationError => "Communication with the motor failed",
            MotorErrorCode.CommunicationTimeout => "Communication with the motor timed out or the module rebooted",
            MotorErrorCode.MovementTimeOut => "Motor movement timed out",
            MotorErrorCode.MoveInProgress or MotorErrorCode.Busy => "Motor is busy",
            MotorErrorCode.MotorCannotMove => "Motor cannot move",
            MotorErrorCode.MotorForceLimit => "Motor reached its force limit",
            _ => $"Motor error: {errorCode}"
        };
    }
}
