/*
 * Diagnostic snapshot grouping gripper arm, hand arm and plate-detection sensor information.
 */
using Talbetra.Flash.Driver.Diagnostics;

namespace Flash.Module.Hand;

public class HandModuleDiagnosticInfo : DiagnosticInfo
{
    public ArmDiagnosticInfo Gripper { get; set; }
    public ArmDiagnosticInfo HandArm { get; set; }
    public SensorDiagnosticInfo PlateDetectionSensor { get; set; }
}
