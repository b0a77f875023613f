/*
 * Named motion profile for an assay: an approach target followed by waypoints, identified by a
 * UUID.
 */
using Talbetra.Flash.Driver.Motor;

namespace Flash.DataModel.Microplate;

public class VelocityProfile
{
    public FlashMotorTarget ApproachTarget { get; set; }

    public List<FlashMotorTarget> Waypoints { get; set; }

    public string Assay { get; set; }

    public string Description { get; set; }

    public string Name { get; set; }

    public string Uuid { get; set; }
}
