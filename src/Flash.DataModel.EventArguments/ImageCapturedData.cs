/*
 * Immutable record of one captured image: the folder it was written to, the plate's barcode and
 * UUID, and the run step and well indices it belongs to.
 */
namespace Flash.DataModel.EventArguments;

public sealed class ImageCapturedData
{
    public ImageCapturedData(string pathFolder, string plateBarcode, string plateUuid, int runStepIdx, int wellIndex)
    {
        this.PathFolder = pathFolder;
        this.PlateBarcode = plateBarcode;
        this.PlateUuid = plateUuid;
        this.RunStepIdx = runStepIdx;
        this.WellIndex = wellIndex;
    }

    public string PathFolder { get; }

    public string PlateBarcode { get; }

    public string PlateUuid { get; }

    public int RunStepIdx { get; }

    public int WellIndex { get; }
}
