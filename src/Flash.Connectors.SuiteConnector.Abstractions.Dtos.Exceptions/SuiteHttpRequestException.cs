using System;
using System.Net.Http;

namespace Flash.Connectors.SuiteConnector.Abstractions.Dtos.Exceptions
{
    /// <summary>
    /// The Suite refused a request and said why in its error body; the status code is the refused request's.
    /// </summary>
    public class SuiteHttpRequestException : HttpRequestException
    {
        public SuiteHttpRequestException(string message, HttpRequestException inner, SuiteErrorBody errorBody)
            : base(message, inner, inner?.StatusCode)
        {
            ErrorBody = errorBody;
        }

        public SuiteErrorBody ErrorBody { get; }
    }

    /// <summary>
    /// The Suite client could not make its request.
    /// </summary>
    public class SuiteHttpClientException : Exception
    {
        public SuiteHttpClientException(Exception inner, ErrorCodes errorCode)
            : base(inner?.Message, inner)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }

    /// <summary>
    /// The Suite failed with an internal error (500) on a plate request.
    /// </summary>
    public class InternalServerErrorException : HttpRequestException
    {
        public InternalServerErrorException(string message, HttpRequestException inner)
            : base(message, inner, inner?.StatusCode)
        {
        }
    }
}
