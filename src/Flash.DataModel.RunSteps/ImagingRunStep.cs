using System.Collections.Generic;
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Profile;

namespace Flash.DataModel.RunSteps
{
    /// <summary>
    /// Imaging of the plate through its channels; the reference channel (e.g. REF1, REF2) is added when not listed.
    /// </summary>
    public class ImagingRunStep : RunStepBase
    {
        public List<ImagingChannel> ImagingChannels { get; set; }

        public string ReferenceChannelName { get; set; }

        public override TaskProfileTypeEnum GetTaskProfileType() => TaskProfileTypeEnum.Imaging;
    }
}
