/*
 * Builds the list of imaging channels to acquire for a given imaging task.
 */
using System.Collections.Generic;
using Flash.DataModel.Profile;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.ImagingCommand.ImageManager
{
    public interface IImagingChannelsProvider
    {
        public List<ImagingChannel> GenerateImagingChannels(ImagingTask task);
    }
}
