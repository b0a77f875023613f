/*
 * Diagnostics of a cycler, which add nothing to the base identifier.
 */
namespace Talbetra.Flash.Driver.Diagnostics;

public class CyclerDiagnosticInfo : DiagnosticInfo
{
}
