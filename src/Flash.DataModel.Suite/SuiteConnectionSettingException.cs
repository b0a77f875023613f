/*
 * An exception that pairs its message with a ServiceResponseCode, which a catcher can read from
 * ErrorCode.
 */
using Flash.Common.ServiceResponse;

namespace Flash.DataModel.Suite
{
    public class SuiteConnectionSettingException : Exception
    {
        public SuiteConnectionSettingException(string message, ServiceResponseCode errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceResponseCode ErrorCode { get; }
    }
}
