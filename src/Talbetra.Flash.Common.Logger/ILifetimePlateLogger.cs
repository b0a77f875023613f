/*
 * Records the life of a plate by its barcode: start, stop, abort, a failure to start, and a stop
 * error with the module's name. The error codes may be of any enum type.
 */
using System;

namespace Talbetra.Flash.Common.Logger
{
    public interface ILifetimePlateLogger
    {
        void LogStart(string barcode);

        void LogStop(string barcode);

        void LogAbort(string barcode);

        void LogUnableToStart<TErrorCode>(string barcode, TErrorCode errorCode) where TErrorCode : struct, Enum;

        void LogStopError<TErrorCode>(string barcode, TErrorCode instrumentErrorCode, string moduleName, TErrorCode? moduleErrorCode)
            where TErrorCode : struct, Enum;
    }
}
