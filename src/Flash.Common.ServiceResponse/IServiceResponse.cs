/*
 * Lets callers read the response code that a service result carries.
 */
namespace Flash.Common.ServiceResponse
{
    public interface IServiceResponse
    {
        ServiceResponseCode Code { get; }
    }
}
