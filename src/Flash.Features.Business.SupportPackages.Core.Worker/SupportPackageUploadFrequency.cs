namespace Flash.Features.Business.SupportPackages.Core.Worker
{
    /// <summary>
    /// An enumeration of the different frequencies that the support package upload service can be configured to run.
    /// </summary>
    enum SupportPackageUploadFrequency
    {
        /// <summary>
        /// Support package upload is disabled.
        /// </summary>
        Disabled = 0,
        /// <summary>
        /// Support package upload is enable to run daily based in the machine time.
        /// </summary>
        Daily,
        /// <summary>
        /// Support package upload is enable to run weekly based in the machine time.
        /// </summary>
        Weekly,
        /// <summary>
        /// Support package upload is enable to run monthly based in the machine time.
        /// </summary>
        Monthly,
    }
}
