/*
 * An exception that carries a service response code, plus an optional payload for whoever catches
 * it.
 */
using System;

namespace Flash.Common.ServiceResponse
{
    public class ServiceException : Exception
    {
        public ServiceException(ServiceResponseCode serviceErrorCode, string message, object payload = null)
            : base(message)
        {
            ServiceErrorCode = serviceErrorCode;
            Payload = payload;
        }

        public ServiceResponseCode ServiceErrorCode { get; }

        public object Payload { get; }
    }
}
