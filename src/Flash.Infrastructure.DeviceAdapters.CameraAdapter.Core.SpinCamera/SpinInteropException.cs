/*
 * Exception carrying an index and an integer result from a failed interop call; ResponseCode is
 * always TimeOut, whatever the result.
 */
using Flash.Common.ServiceResponse;

namespace Flash.Infrastructure.DeviceAdapters.CameraAdapter.Core.SpinCamera;

internal class SpinInteropException : Exception
{
    public SpinInteropException(string message, int index, int result) : base(message)
    {
        Index = index;
        Result = result;
        ResponseCode = ServiceResponseCode.TimeOut;
    }

    public int Index { get; }

    public ServiceResponseCode ResponseCode { get; }

    public int Result { get; }
}
