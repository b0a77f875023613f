using Newtonsoft.Json;

namespace Talbetra.Flash.Driver.Diagnostics;

/// <summary>
///     What a device (or a module) reports about itself; written out as JSON.
/// </summary>
public class DiagnosticInfo
{
    public string Identifier { get; set; }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
