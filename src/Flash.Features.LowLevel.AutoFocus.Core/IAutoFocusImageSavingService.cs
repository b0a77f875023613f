using Flash.DataModel.Microplate;
using Flash.Features.LowLevel.AutoFocus.Core.Models;

namespace Flash.Features.LowLevel.AutoFocus.Core
{
    /// <summary>
    /// Keeps the frames of an autofocus search of a target on disk, with their scores.
    /// </summary>
    public interface IAutoFocusImageSavingService
    {
        void SaveImages(MicroplatePos pos, double bestPosition, FocusFramesCollection focusFramesCollection);
    }
}
