// Stand-in for the helper around the native instrument functions library: with no
// native library on this machine there is no file version to read.
namespace Flash.ExternLibs.InstrumentFunctionsLibHelper
{
    public static class InstrumentFunctionsLibUtils
    {
        public const string NotAvailable = "not available (stand-in)";

        public static string GetVersionFromDllFile()
        {
            return NotAvailable;
        }
    }
}
