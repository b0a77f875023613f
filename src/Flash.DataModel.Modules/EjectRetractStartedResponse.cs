/*
 * Response announcing that an eject or retract started for a module. It carries a result code and
 * an optional state and adds nothing to the shared base.
 */
using Flash.Common.ServiceResponse;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public class EjectRetractStartedResponse : EjectRetractResponseBase
{
    public EjectRetractStartedResponse(string moduleName, ServiceResponseCode code, DrawerModuleState? state)
        : base(moduleName, code, state)
    { }

    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, State: {this.State}";
}
