/*
 * Describes one imaging step of a plate run and the working state kept while it runs. The channel
 * list and reference channel name come from the ImagingRunStep it is built from. Progress and
 * state are handled by ProgressiveTaskBase. Position, best-focus and LED-power members are filled
 * in by whatever runs the task. The number of images to expect is derived from the plate's imaging
 * targets and the channel count.
 */
using System.Collections.Generic;
using static System.Environment;
using System.Linq;
using Flash.Common.Coordinate;
using Flash.DataModel.Microplate;
using Flash.DataModel.Plates;
using Flash.DataModel.Profile;
using Flash.DataModel.RunSteps;

namespace Flash.DataModel.Tasks;

public sealed class ImagingTask : ProgressiveTaskBase
{
    public ImagingTask(ImagingRunStep imagingRunStep, TaskProgressInfo taskProgressInfo, IPlateInfo plateInfo)
        : base(imagingRunStep.Index, imagingRunStep.IsCompleted, taskProgressInfo, plateInfo)
    {
        Name = "ImagingTask";
        ImagingChannels = imagingRunStep.ImagingChannels;
        ReferenceChannelName = imagingRunStep.ReferenceChannelName;
    }

    /// <summary>
    /// Starts empty and is filled per plate position during execution. It is never replaced, only
    /// changed in place.
    /// </summary>
    public IDictionary<MicroplatePos, double> PlateBestZPositions { get; } =
        new Dictionary<MicroplatePos, double>();

    public string ReferenceChannelName { get; }
    public IReadOnlyList<ImagingChannel> ImagingChannels { get; }

    public Position3D LastHandPosition { get; set; }

    public IReadOnlyDictionary<OpticalFilter, double> RelativeLedPowers { get; set; }

    public int CurrentCapturedImage { get; set; }

    public MicroplatePos LastPos { get; set; }

    /// <summary>
    /// Recomputed on every read from the plate's microplate reference, so it follows that reference
    /// whenever the reference changes.
    /// </summary>
    public int ImagingTargetsCount => PlateInfo.MicroplateReference.CountImagingTargets();

    public int ImagesToCaptureCount
    {
        get
        {
            // Example: 3 configured channels, none marked as reference, with ReferenceChannelName
            // "REF2" gives 3 + 2 = 5 channels. With 96 targets that is 480 images.
            var imgChannelsCount = ImagingChannels.Count + GetNumberOfNotIncludedRefChannels();
            return ImagingTargetsCount * imgChannelsCount;
        }
    }

    public override string ToString()
    {
        // A null channel list prints as "Channels: " with nothing after it instead of throwing.
        var channels = string.Join(NewLine, ImagingChannels ?? Enumerable.Empty<ImagingChannel>());
        return "Channels: " + channels;
    }

    private int GetNumberOfNotIncludedRefChannels()
    {
        // Adds nothing when a configured channel already is the reference channel. Otherwise it
        // adds 2 for the name "REF2" and 1 for any other name, including null.
        return ImagingChannels.Any(i => i.IsReferenceChannel) ? 0 :
            ReferenceChannelName == "REF2" ? 2 : 1;
    }
}
