using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.InternalReporting.Abstractions;

/// <summary>
/// The errors the instrument reports to the UI: plates' run errors, faulted modules and slots, image transfer failures
/// and too little disk space.
/// </summary>
public interface IFlashErrorNotification
{
    /// <summary>
    /// Returns the errors active at the time of the call, or an empty sequence when there are none.
    /// </summary>
    IEnumerable<IServiceResponse> GetErrorNotification();
}
