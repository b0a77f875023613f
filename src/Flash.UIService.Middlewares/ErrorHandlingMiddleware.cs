/*
 * Wraps the rest of the request pipeline and turns any exception it throws into a JSON
 * ServiceResponse body with status 500. Service exceptions keep their own error code. Other
 * exceptions are reported with the generic internal server error code and their message.
 */
using Flash.Common.ServiceResponse;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Threading.Tasks;

namespace Flash.UIService.Middlewares
{
    public class ErrorHandlingMiddleware
    {
        private readonly RequestDelegate _next;

        public ErrorHandlingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (Exception ex)
            {
                const string contentType = "application/json";

                // Once the response has started, the status and content type can no longer be
                // changed, so the exception is dropped and the partial response is left as it is.
                if (context.Response.HasStarted)
                {
                    return;
                }

                string responseValue;
                HttpStatusCode statusCode;

                if (ex is ServiceException serviceException && serviceException.ServiceErrorCode == ServiceResponseCode.MotorPowerToggleInBatchRunError)
                {
                    statusCode = HttpStatusCode.InternalServerError;

                    // For the motor power toggle error, the payload is read as the motor idle mode
                    // flag, defaulting to false when absent. That flag is returned as a bool
                    // payload in place of the message.
                    bool isMotorIdleModeOn = (bool)(serviceException.Payload ?? false);
                    responseValue = JsonConvert.SerializeObject(new ServiceResponse<bool>(serviceException.ServiceErrorCode, isMotorIdleModeOn));
                }
                else if (ex is ServiceException serviceExceptionWithCode)
                {
                    statusCode = HttpStatusCode.InternalServerError;
                    responseValue = JsonConvert.SerializeObject(new ServiceResponse<string>(serviceExceptionWithCode.ServiceErrorCode, serviceExceptionWithCode.Message));
                }
                else
                {
                    statusCode = HttpStatusCode.InternalServerError;
                    responseValue = JsonConvert.SerializeObject(new ServiceResponse<string>(ServiceResponseCode.InternalServerError, ex.Message));
                }

                context.Response.ContentType = contentType;
                context.Response.StatusCode = (int)statusCode;
                await context.Response.WriteAsync(responseValue);
            }
        }
    }
}
