/*
 * Completed eject or retract response that also lists the affected drawer slots.
 */
using System.Collections.Generic;
using Flash.Common.ServiceResponse;

// ReSharper disable once CheckNamespace
namespace Flash.DataModel.Modules;

public class EjectRetractResponseWithSlot : EjectRetractCompletedResponse
{
    public EjectRetractResponseWithSlot(
        List<int> slots,
        string moduleName,
        int drawerID,
        ServiceResponseCode code,
        DrawerModuleState? state = null)
        : base(moduleName, drawerID, code, state) =>
        this.Slots = slots;

    public List<int> Slots { get; }

    /// <summary>
    /// A null list prints nothing after "Slots:", and slots 1 and 4 print as "1, 4". DrawerID is
    /// not printed.
    /// </summary>
    public override string ToString() => $"ModuleName: {this.ModuleName}, Status: {this.Status}, State: {this.State}, Slots: {(this.Slots is null ? null : string.Join(", ", this.Slots))}";
}
