/*
 * Builds the ordered channel list for an imaging task. The constructor picks the reference filter
 * definitions for the configured plex type. GenerateImagingChannels copies the task's channels,
 * appends the REF1 and possibly REF2 reference channels that are defined but not yet present, and
 * sorts the result with ImagingChannelsComparer.
 */
using Flash.Common.Instrument;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;
using Flash.Module.Imager;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;

public class ImagingChannelsProvider : IImagingChannelsProvider
{
    private const string REF_PREFIX = "REF";

    private readonly IList<ReferenceFilterDefinition> _availableReferenceFilters;
    private readonly IImagerModule _imagerModule;

    public ImagingChannelsProvider(IHardwareInfo hardwareInfo)
    {
        PlexType plexConf = hardwareInfo.InstrumentSettings.PlexType;

        SystemFeatureConfigJson systemFeature = hardwareInfo.SystemFeature;

        // Only FIVE_PLEX selects the five-plex feature; every other plex type falls back to the
        // two-plex one.
        ImagingFeature imagingFeature = plexConf == PlexType.FIVE_PLEX ? systemFeature.FivePlex.ImagingFeature : systemFeature.TwoPlex.ImagingFeature;
 
        _availableReferenceFilters = imagingFeature.AvailableReferenceFilters.ToList();
        _imagerModule = hardwareInfo.ImagerModule;
    }

    public List<ImagingChannel> GenerateImagingChannels(ImagingTask task)
    {
        var comparer = new ImagingChannelsComparer(_imagerModule);
        // Copying keeps the task's own channel list unchanged.
        var channelsToImaging = new List<ImagingChannel>(task.ImagingChannels);
        AddReferenceChannelsIfNeeded(task, channelsToImaging);
        // List.Sort is not stable, so channels that the comparer ranks as equal may come out in
        // any order.
        channelsToImaging.Sort(comparer);
        return channelsToImaging;
    }

    /// <summary>
    /// True only when a REF2 definition exists for this instrument and the task names REF2 as its
    /// reference channel.
    /// </summary>
    private bool IsNewReferenceChannelChosen(ImagingTask task)
    {
        var newReferenceChannel = _availableReferenceFilters.FirstOrDefault(r => r.FilterName == "REF2");

        if (newReferenceChannel == null)
        {
            return false;
        }
        return task.ReferenceChannelName == newReferenceChannel.FilterName;
    }

    private void AddReferenceChannelsIfNeeded(ImagingTask task, List<ImagingChannel> channelsToImage)
    {
        if (IsNewReferenceChannelChosen(task))
        {
            AddNewReferenceChannelIfNeeded(channelsToImage);
        }

        // REF1 is always attempted, so a task that chooses REF2 can end up with both reference
        // channels.
        AddStandardReferenceChannelIfNeeded(channelsToImage);
    }

    /// <summary>
    /// Adds nothing when the definition is missing or when a reference channel with the same LED
    /// and camera filters is already in the list, so repeated calls do not create duplicates.
    /// </summary>
    private void AddReferenceChannelIfNeeded(List<ImagingChannel> channelsToImage, string refFilterName)
    {
        var refChannelDef = _availableReferenceFilters.FirstOrDefault(f => f.FilterName == refFilterName);

        if (refChannelDef != null)
        {
            var refChannel = channelsToImage.Find(e => e.LedFilter == refChannelDef.LedFilter && e.CameraFilter == refChannelDef.CameraFilter && e.IsReferenceChannel);

            if (refChannel == null)
            {
                string name = refChannelDef.FilterName;
                // This is a substring test: a name without REF anywhere in it gets the prefix, so
                // X becomes REFX, while REF1 is kept as it is.
                if (!refChannelDef.FilterName.Contains(REF_PREFIX))
                {
                    name = REF_PREFIX + refChannelDef.FilterName;
                }

                channelsToImage.Add(new ImagingChannel
                {
                    CameraFilter = refChannelDef.CameraFilter,
                    LedFilter = refChannelDef.LedFilter,
                    IsReferenceChannel = true,
                    Name = name,
                    DurationOfExposure = refChannelDef.Exposure,
                    Gain = refChannelDef.Gain
                });
            }
        }
    }

    private void AddStandardReferenceChannelIfNeeded(List<ImagingChannel> channelsToImage)
    {
        AddReferenceChannelIfNeeded(channelsToImage, "REF1");
    }

    private void AddNewReferenceChannelIfNeeded(List<ImagingChannel> channelsToImage)
    {
        AddReferenceChannelIfNeeded(channelsToImage, "REF2");
    }
}
