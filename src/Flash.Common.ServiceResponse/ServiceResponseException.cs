/*
 * An exception that pairs a message with a response code, optionally wrapping the exception that
 * caused it.
 */
using System;

namespace Flash.Common.ServiceResponse
{
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string message, ServiceResponseCode responseCode, Exception innerException = null)
            : base(message, innerException)
        {
            ResponseCode = responseCode;
        }

        public ServiceResponseCode ResponseCode { get; }
    }
}
