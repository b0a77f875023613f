/*
 * Holds the outcome of a software update start request: a success flag and an optional failure
 * reason, which is empty by default.
 */
namespace Flash.Features.Business.SoftwareUpdate.WebApi
{
    public class SoftwareUpdateStartResult
    {
        public SoftwareUpdateStartResult(bool result, string failureReason = "")
        {
            Result = result;
            FailureReason = failureReason;
        }

        public bool Result { get; }

        public string FailureReason { get; }
    }
}
