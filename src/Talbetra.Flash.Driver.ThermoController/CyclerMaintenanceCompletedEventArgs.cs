using System;

namespace Talbetra.Flash.Driver.ThermoController;

/// <summary>
///     A maintenance process of the cycler finished.
/// </summary>
public class CyclerMaintenanceCompletedEventArgs : EventArgs
{
    public CyclerMaintenanceCompletedEventArgs(int processId, CyclerMaintenanceType type)
    {
        ProcessID = processId;
        Type = type;
    }

    public int ProcessID { get; }

    public CyclerMaintenanceType Type { get; }
}
