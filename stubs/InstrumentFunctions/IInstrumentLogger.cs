// Stand-in for the native instrument functions library (not available here):
// the logger interface the library calls back into, implemented by Flash's InstrumentLogger.
using System;

namespace InstrumentFunctions
{
    public interface IInstrumentLogger
    {
        void LogError(string message);

        void LogException(Exception exception);

        void LogInfo(string message);

        void LogVerbose(string message);

        void LogWarn(string msg);
    }
}
