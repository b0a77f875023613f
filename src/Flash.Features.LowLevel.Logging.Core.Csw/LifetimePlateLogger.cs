/*
 * Writes one semicolon-separated line per plate run event, keyed by barcode, filling the run
 * status and error columns of the lifetime log.
 */
using System;
using Talbetra.Flash.Common.Logger;
using log4net;

namespace Flash.Features.LowLevel.Logging.Core.Csw
{
    internal class LifetimePlateLogger : ILifetimePlateLogger
    {
        private readonly ILog _log;

        public LifetimePlateLogger(ILog log)
        {
            _log = log;
        }

        public void LogStart(string barcode) => _log.Info($"{barcode};RunStarted;;;;;");

        public void LogStop(string barcode) => _log.Info($"{barcode};RunFinished;;;;;");

        public void LogAbort(string barcode) => _log.Info($"{barcode};RunAbortedByUser;;;;;");

        /// <summary>
        /// For barcode P1 and an enum value Jammed = 3 this gives
        /// "P1;RunCanceledPriorError;3;Jammed;;;", the numeric code followed by its name.
        /// </summary>
        public void LogUnableToStart<TErrorCode>(string barcode, TErrorCode errorCode) where TErrorCode : struct, Enum =>
            _log.Info($"{barcode};RunCanceledPriorError;{Convert.ToInt32(errorCode)};{errorCode};;;");

        public void LogStopError<TErrorCode>(
            string barcode,
            TErrorCode errorCode,
            string moduleName,
            TErrorCode? moduleStatus
        ) where TErrorCode : struct, Enum
        {
            // With no module details the three module columns stay empty; otherwise the module
            // name, status number and status name fill them.
            if (moduleName is null && moduleStatus is null)
            {
                _log.Error($"{barcode};RunFailed;{errorCode};N/A;;;");
            }
            else
            {
                _log.Error(
                    $"{barcode};RunFailed;{Convert.ToInt32(errorCode)};{errorCode};{moduleName};{Convert.ToInt32(moduleStatus)};{moduleStatus}");
            }
        }
    }
}
