/*
 * Response for a finished homing of a module. The code defaults to Success and the state to null
 * when callers leave them out.
 */
using Flash.Common.ServiceResponse;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public class HomeCompletedResponse : EjectRetractResponseBase
{
    public HomeCompletedResponse(string moduleName, ServiceResponseCode code = ServiceResponseCode.Success, DrawerModuleState? state = null)
        : base(moduleName, code, state)
    { }

    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, State: {this.State}";
}
