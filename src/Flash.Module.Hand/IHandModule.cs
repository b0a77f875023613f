using Flash.Common.ServiceResponse;
using Flash.Common.Coordinate;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.Driver.TwoStateArm;
using Flash.Features.Business.HandCalibration.Abstractions.Models;
using Flash.Module.Common;
using Flash.Module.Common.States;
using Flash.Module.Hand.Enums;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.Hand;

/// <summary>
/// Combines the module contracts a hand exposes: state, diagnostics, exclusion, homing, sequences,
/// self-test and plate tracking.
/// </summary>
public interface IHandModule : IModule<ModuleState>, IModuleWithDebugInfos, IExcludableModule, IModuleWithHome,
    IModuleWithSequence, ISelfTestModule, IModuleWithPlate
{
    /// <summary>
    /// The bool argument carries the new sensor reading after each change.
    /// </summary>
    event EventHandler<bool> PlatePresenceSensorReadingChanged;
    
    /// <summary>
    /// 1 Axis Arm responsible for gripping
    /// </summary>
    Axis1DTwoStateArm GripperArm { get; }
    
    /// <summary>
    /// XYZ Axis, responsible to move
    /// </summary>
    Axis3DArm HandArm { get; }
    
    bool Free { get; }
    Coordinates Position { get; }
    
    /// <summary>
    /// Sensor used to detect there is a plate or not
    /// </summary>
    DetectionSensor PlatePresenceSensor { get; }
    
    /// <summary>
    /// Sensor used to detected the teaching plate
    /// </summary>
    DetectionSensor TeachingSensor { get; }
    
    /// <summary>
    /// Sequence-capable arms, keyed by a string name.
    /// </summary>
    IDictionary<string, ISupportSequenceArm> SupportSequenceArms { get; }

    ServiceResponseCode GenericErrorCode { get; }

    GripperPosition GetGripperPosition();
    void Abort();
    Coordinates ClampTargetPosition(Coordinates targetPosition);
    (Coordinates Lower, Coordinates Upper) GetTravelLimits();
    
    /// <summary>
    /// Returns min and max Z travel limits based on imager clamping wheels distance compared to microplate height.
    /// </summary>
    /// <returns> min travel limit as an item 1 and max travel limit as an item 2 of tuple</returns>
    (double Lower, double Upper) GetZAxisTravelLimitsForImaging();

    void Grip();

    /// <summary>
    /// gripAttempts is a byte, so at most 255 attempts can be requested.
    /// </summary>
    void Grip(double activatedPosition, byte gripAttempts);

    /// <summary>
    /// 2 (two) flow scenarios
    /// 1st - HH was toward other module, 2nd - plate on it (touch)
    /// 2nd - HH is outta other module, 2nd - no plate (miss),
    /// on 1st, ToF should read -x away (go forward)
    /// on 2nd, ToF should give x (go backward)
    /// </summary>
    void GripWithRecovery(FloatPosition handRecoverySafePosition);

    void HomeArm();
    void Initialize();
    bool IsTeachingSensorDetectPlate();

    /// <summary>
    /// Passing null, the default, leaves the choice of movement settings to the implementation.
    /// </summary>
    void MoveTo(Coordinates position, HandMovementSettings? movementSettings = null);

    void MoveToScan(PlatePositionAtDrawer position);

    void ReleaseHand();

    void Retrieve(PlatePosition positionFrom);

    void SecureForTransport();

    void ShutDown();

    void Store(PlatePosition positionTo);

    void UnGrip();

    void EnterToModule(PlatePosition positionTo);

    /// <summary>
    /// aborted is passed by reference so the implementation can report an abort back to the caller
    /// alongside the result.
    /// </summary>
    RetrieveAutoCalibrationResult RetrieveWithAutoCalibrationAxis(Axis axis, PlatePosition positionFrom,
        bool raiseAxisPosition, string directionName, ref bool aborted);

    void RetrieveWithFixedPickupPosition(PlatePosition positionFrom, Coordinates pickupCoordinates);

    /// <summary>
    /// By default the hand returns to its initial Y position and homes afterwards; pass false to
    /// skip either step.
    /// </summary>
    void EscapeFromRetrieve(PlatePosition positionFrom, bool backToInitialAxisY = true, bool withHome = true);

    void HandleRetrieveAutoCalibrationException(PlatePosition positionFrom, bool backToInitialYPosition,
        bool handRequireHome);
}
