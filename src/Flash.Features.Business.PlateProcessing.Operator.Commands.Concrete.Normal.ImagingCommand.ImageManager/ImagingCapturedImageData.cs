/*
 * Carries one captured frame with the image file path it is saved to, the well directory that must
 * exist first, and the PNG text metadata to embed.
 */
using Flash.Infrastructure.DeviceAdapters.CameraAdapter.Abstraction.Models;
using System.Collections.ObjectModel;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;

public class ImagingCapturedImageData
{
    public IFrame Frame { get; set; }
    public string ImagePath { get; set; }
    public string WellPath { get; set; }
    public ReadOnlyDictionary<string, string> Metadata { get; set; }

    public override string ToString()
    {
        return $"ImagePath_{ImagePath}_WellPath_{WellPath}";
    }
}
