/*
 * Declares the primer/roller's contract: its fill, pressure and roller arms, its plate presence
 * sensor and the commands that move them. It brings in clamping, homing, sequences, plate
 * handling, self-test and roller exchange from the inherited interfaces.
 * PrimerRollerModuleDiagnosticInfo groups the sensor's diagnostics and three arm diagnostics.
 */
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Driver.PressureArm;
using Flash.Driver.TwoStateArm;
using Flash.Features.Business.Maintenance.ExchangeRoller.Abstractions;
using Flash.Module.Common;
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.Motor;
using Talbetra.Flash.Driver.Sensor;

namespace Flash.Module.PrimerRoller
{
    /// <summary>
    /// The primer/roller: it clamps the plate, fills it through the fill arm and seals it with the roller.
    /// </summary>
    public interface IPrimerRollerModule : IModuleWithStatistics<PrimerRollerModuleState>, IModuleWithClamper,
        IModuleWithHome, IModuleWithSequence, IModuleWithPlate, ISelfTestModule, IExchangeRollerModule
    {
        Axis1DMultiTargetArm FillArm { get; }

        Axis1DPressureArm PressureArm { get; }

        Axis1DTwoStateArm RollerArm { get; }

        DetectionSensor PlatePresenceSensor { get; }

        ServiceResponseCode GenericErrorCode { get; }

        void Abort();

        /// <summary>
        /// Each target is passed as one array, and the caller may give any number of them,
        /// including none.
        /// </summary>
        void Execute(params FlashMotorTarget[] targets);

        void Fill(params FlashMotorTarget[] targets);

        void FillCalibration(params FlashMotorTarget[] targets);

        double GetCurrentFillArmPosition();

        double GetCurrentFillArmPositionN();

        float GetCurrentFillArmTravelCurrent();

        double GetFillArmNativeDistance(double distance);

        void Initialize();

        void MovePrimerRollerToSafePosition();

        void PrepareToRoll();

        void Roll(SequenceOverrides overrides = null);

        void ServiceUnClamp();

        /// <summary>
        /// The fill arm's home offset is a 16-bit value.
        /// </summary>
        void SetFillArmHomeOffset(short homeOffset);

        void SetFillArmTravelCurrent(float travelCurrent);

        void Shutdown();
    }

    /// <summary>
    /// Has one sensor entry and three arm entries (Plunger, Roller, PressureArm), which the module
    /// fills in.
    /// </summary>
    public class PrimerRollerModuleDiagnosticInfo : DiagnosticInfo
    {
        public SensorDiagnosticInfo PlateDetectionSensor { get; set; }

        public ArmDiagnosticInfo Plunger { get; set; }

        public ArmDiagnosticInfo Roller { get; set; }

        public ArmDiagnosticInfo PressureArm { get; set; }
    }
}
