using Flash.Features.Business.SupportPackages.Core.Service.Package;

namespace Flash.Features.Business.SupportPackages.Core.Service.Builder
{
    /// <summary>
    /// An abstraction for a support package builder that can build a support package for generation.
    /// </summary>
    interface ISupportPackageBuilder
    {
        /// <summary>
        /// Build a support package based in the build options passed that can be used to generate a support package.
        /// </summary>
        /// <param name="buildOptions">The build options that will be used to create a support package to be generated.</param>
        /// <returns>A support package that can be generated.</returns>
        SupportPackage BuildPackage(SupportPackageBuildOptions buildOptions);
    }
}
