/*
 * Orders imaging channels with nulls first, then by descending GetAfCompensation value of the
 * camera filter, then non-reference before reference channels, then channels whose LED and camera
 * filters match before those whose filters differ.
 */
using Flash.DataModel.Profile;
using Flash.Module.Imager;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager;

public class ImagingChannelsComparer : IComparer<ImagingChannel>
{
    private readonly IImagerModule _module;

    public ImagingChannelsComparer(IImagerModule module)
    {
        _module = module;
    }

    public int Compare(ImagingChannel x, ImagingChannel y)
    {
        if (x == null && y == null)
        {
            return 0;
        }

        if (x == null)
        {
            return -1;
        }   

        if (y == null)
        {
            return 1;
        }

        var c1 = _module.GetAfCompensation(x.CameraFilter);
        var c2 = _module.GetAfCompensation(y.CameraFilter);

        // The arguments are swapped to sort from high to low: compensations of 3 for x and 1 for y
        // give 1.CompareTo(3) < 0, so x comes first.
        int compensationComparison = c2.CompareTo(c1);
        if (compensationComparison != 0)
        {
            return compensationComparison;
        }

        if (x.IsReferenceChannel && !y.IsReferenceChannel)
        {
            return 1;
        }

        if (!x.IsReferenceChannel && y.IsReferenceChannel)
        {
            return -1;
        }

        if (x.LedFilter == x.CameraFilter && y.LedFilter != y.CameraFilter)
        {
            return -1;
        }

        if (x.LedFilter != x.CameraFilter && y.LedFilter == y.CameraFilter)
        {
            return 1;
        }

        return 0;
    }
}
