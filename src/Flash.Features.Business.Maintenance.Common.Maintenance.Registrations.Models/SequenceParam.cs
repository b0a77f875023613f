namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Models;

/// <summary>
/// A module's sequence to run (api/servicing/sequence/run).
/// </summary>
public class SequenceParam
{
    public string ModuleName { get; set; }

    public string SequenceName { get; set; }
}
