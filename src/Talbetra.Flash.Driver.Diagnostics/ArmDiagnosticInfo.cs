/*
 * Diagnostics of an arm: its identifier plus one entry per motor, empty by default.
 */
using System.Collections.Generic;

namespace Talbetra.Flash.Driver.Diagnostics;

public class ArmDiagnosticInfo : DiagnosticInfo
{
    public IList<MotorDiagnosticInfo> MotorDiagnostics { get; set; } = new List<MotorDiagnosticInfo>();
}
