/*
 * The result of a service call: a response code and, in the generic form, a payload.
 */
namespace Flash.Common.ServiceResponse
{
    public class ServiceResponse : IServiceResponse
    {
        public ServiceResponse(ServiceResponseCode code)
        {
            Code = code;
        }

        public ServiceResponseCode Code { get; set; }
    }

    public class ServiceResponse<T> : ServiceResponse
    {
        public ServiceResponse(ServiceResponseCode code)
            : base(code)
        {
        }

        public ServiceResponse(ServiceResponseCode code, T payload)
            : base(code)
        {
            Payload = payload;
        }

        /// <summary>
        /// The payload-only constructor always reports Success. Failures pass their code through
        /// the other constructors, which leave Payload at its default when none is given.
        /// </summary>
        public ServiceResponse(T payload)
            : base(ServiceResponseCode.Success)
        {
            Payload = payload;
        }

        public T Payload { get; set; }
    }
}
