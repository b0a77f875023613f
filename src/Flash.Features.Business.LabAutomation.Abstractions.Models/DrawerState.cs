using System.Collections.Generic;

namespace Flash.Features.Business.LabAutomation.Abstractions.Models;

/// <summary>
/// A drawer in the heartbeat sent to Suite: whether the robot has booked it, and the uuid of the plate in each slot.
/// </summary>
public class DrawerState
{
    public DrawerState(bool isBooked)
    {
        IsBooked = isBooked;
    }

    public bool IsBooked { get; }

    public Dictionary<int, string> PlatesInSlots { get; } = new Dictionary<int, string>();
}
