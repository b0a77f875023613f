/*
 * Response types for a drawer module's eject or retract result. The base holds the module name,
 * the result code and an optional state, and the completed form adds the drawer ID. State is
 * written to JSON as the enum name, and null means no state was given.
 */
using Flash.Common.ServiceResponse;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public class EjectRetractCompletedResponse : EjectRetractResponseBase
{
    /// <summary>
    /// Populate makes Json.NET assign the default value when drawerID is missing from the JSON.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
    public int DrawerID { get; }

    public EjectRetractCompletedResponse(string moduleName, int drawerID, ServiceResponseCode code, DrawerModuleState? state = null)
        : base(moduleName, code, state)
    {
        this.DrawerID = drawerID;
    }

    /// <summary>
    /// DrawerID is left out of the text form.
    /// </summary>
    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, State: {this.State}";
}

public class EjectRetractResponseBase
{
    public EjectRetractResponseBase(string moduleName, ServiceResponseCode code, DrawerModuleState? state)
    {
        this.ModuleName = moduleName;
        this.Status = code;
        this.State = state;
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public DrawerModuleState? State { get; }

    public ServiceResponseCode Status { get; }

    public string ModuleName { get; }
}
