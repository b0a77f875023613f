using System;

namespace Flash.Features.Business.SupportPackages.Core.Service.Builder
{
    /// <summary>
    /// The time range a support package covers.
    /// </summary>
    internal sealed class SupportPackageBuildOptions
    {
        public SupportPackageBuildOptions(DateTime since, DateTime until)
        {
            Since = since;
            Until = until;
        }

        public DateTime Since { get; }

        public DateTime Until { get; }
    }
}
