using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;

namespace Flash.Features.LowLevel.AutoFocus.Abstractions
{
    /// <summary>
    /// How sharp a frame is: the higher, the better in focus.
    /// </summary>
    public interface IFocusScoring
    {
        double GetFocusScore(IFrame frame);
    }
}
