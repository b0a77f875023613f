/*
 * Diagnostic snapshot of a drawer: arm diagnostics plus plate-detection sensor diagnostics keyed
 * by integer.
 */
using Talbetra.Flash.Driver.Arm;
using Talbetra.Flash.Driver.Diagnostics;
using System.Collections.Generic;

namespace Flash.Module.Drawer;

public class DrawerModuleDiagnosticInfo : DiagnosticInfo
{
    public ArmDiagnosticInfo DrawerArm { get; set; }
    public IDictionary<int, SensorDiagnosticInfo> PlateDetectionSensors { get; set; }
}
