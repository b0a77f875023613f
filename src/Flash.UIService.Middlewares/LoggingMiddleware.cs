/*
 * Logs each HTTP request before it runs, then logs its elapsed time and response code afterwards,
 * and only then passes the buffered response on to the client. During the downstream call the
 * response body is swapped for a MemoryStream so it can be read back. Entries that match any
 * analyzer pattern go to the log-analyzer channel and all others go to debug. Exceptions from
 * downstream are logged and rethrown.
 */
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Flash.UIService.Middlewares
{
    public class LoggingMiddleware
    {
        private readonly ICSWLogger _logger;
        private readonly RequestDelegate _next;

        /// <summary>
        /// These regexes are tested against each formatted request or response message. A hit such
        /// as "POST /api/schedule/run, UA: ..." routes the entry to LogInfoForLogAnalyzer.
        /// </summary>
        private readonly string[] _patternsForLogAnalyzer =
        {
            @"(BUTTON_[0-9]_PRESSED|/api/instrument/Drawer[0-1]/eject|/api/instrument/Drawer[0-1]/retract|/api/schedule/run|/api/schedule/stop|/api/schedule/run//[a-z0-9-]*|/api/schedule/stop//[a-z0-9-]*|Starting\sFlash\sdPCR\sApplication\sService|Received\sunix\ssignal\s\(SIGTERM\),\sstopping\sapplication\sservice).*",
            ".*?POST /api/(calibration)/(.*?)/.*",
            ".*?GET /api/(calibration)/(.*?)/.*",
        };

        public LoggingMiddleware(RequestDelegate next, ICSWLogger logger)
        {
            _next = next;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                // Request
                string traceIdentifier = context.TraceIdentifier;
                // Requests with no authenticated name are attributed to "System".
                string user = context.User?.Identity?.Name != null ? context.User.Identity.Name : "System";
                LogRequest(context, user, traceIdentifier);

                // Response
                Stream bodyStream = context.Response.Body;

                // Downstream steps write into this buffer instead of the real body. The real body
                // is held in bodyStream and receives the content only after logging.
                MemoryStream responseBodyStream = new MemoryStream();
                context.Response.Body = responseBodyStream;

                var watch = Stopwatch.StartNew();
                await _next(context);
                watch.Stop();

                LogResponse(responseBodyStream, watch.ElapsedMilliseconds, user, traceIdentifier);
                // LogResponse rewinds the buffer to position 0 after reading it, so this copies
                // the whole response to the client.
                await responseBodyStream.CopyToAsync(bodyStream);
            }
            catch (Exception ex)
            {
                _logger.LogError($"{ex.Message}", ex);
                throw;
            }
        }

        #region Private methods

        private void Log(string message, string user, string traceIdentifier)
        {
            // Regex.IsMatch succeeds on a match anywhere in the message, so a pattern does not
            // have to cover the whole string.
            bool isMatch = _patternsForLogAnalyzer.Any(pattern => Regex.IsMatch(message, pattern));
            string log = $"[WEBAPI], TraceId: {traceIdentifier}, {message}, user: {user}";

            if (isMatch)
            {
                _logger.LogInfoForLogAnalyzer(log);
            }
            else
            {
                _logger.LogDebug(log);
            }
        }

        private void LogRequest(HttpContext context, string user, string traceIdentifier)
        {
            string requestMessage = $"{context.Request.Method} {context.Request.Path}, UA: {context.Request.Headers["User-Agent"]}, user: {user}";
            Log(requestMessage, user, traceIdentifier);
        }

        private void LogResponse(Stream responseBody, long elapsed, string user, string traceIdentifier)
        {
            try
            {
                responseBody.Seek(0, SeekOrigin.Begin);
                string responseContent = new StreamReader(responseBody).ReadToEnd();
                responseBody.Seek(0, SeekOrigin.Begin);

                if (string.IsNullOrEmpty(responseContent))
                {
                    Log($"Elapsed (ms): {elapsed}, user: {user}", user, traceIdentifier);
                }
                else
                {
                    // Reads the body as a ServiceResponse and logs only its Code. A body that is
                    // not valid JSON falls to the catch below, which logs the elapsed time alone.
                    var responseCode = JsonConvert.DeserializeObject<Common.ServiceResponse.ServiceResponse>(responseContent).Code.ToString();
                    Log($"Elapsed (ms): {elapsed}, Response: {responseCode}, user: {user}", user, traceIdentifier);
                }
            }
            catch (JsonException)
            {
                Log($"Elapsed (ms): {elapsed}, user: {user}", user, traceIdentifier);
            }
        }

        #endregion
    }
}
