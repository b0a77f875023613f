/*
 * Snapshot of instrument status; Drawers maps string keys to DrawerState and may be null.
 */
using System.Collections.Generic;

namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

public class InstrumentState
{
    public Dictionary<string, DrawerState>? Drawers { get; set; }
}
