/*
 * Motor error codes with explicit values from 0 to 26, None being 0. The explicit numbers keep
 * each code's integer value fixed whatever the member order, which matters when codes are cast to
 * or from integers.
 */
namespace Talbetra.Flash.Driver.Motor;

public enum MotorErrorCode
{
    None = 0,
    Generic = 1,
    LowerLimit = 2,
    UpperLimit = 3,
    PosErrorOnIdle = 4,
    PosErrorOnMove = 5,
    SensingDeviceError = 6,
    NotInitialized = 7,
    TemperatureError = 8,
    StallError = 9,
    CommunicationError = 10,
    MovementTimeOut = 11,
    TargetForceNotReached = 12,
    LimitSwitchNotActivatedOnTarget = 13,
    MoveInProgress = 14,
    IllegalPos = 15,
    IllegalVel = 16,
    IllegalAcc = 17,
    Aborted = 18,
    Disabled = 19,
    DeviceRestarted = 20,
    EnforcedMovementStop = 21,
    ForceValueExceededThresholdOnApproach = 22,
    Busy = 23,
    CommunicationTimeout = 24,
    MotorCannotMove = 25,
    MotorForceLimit = 26
}
