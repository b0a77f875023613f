using Flash.Features.Business.SupportPackages.Abstractions;
using Flash.Features.Business.SupportPackages.Core.Service.Package;
using System.Threading;

namespace Flash.Features.Business.SupportPackages.Core.Service.Generator
{
    /// <summary>
    /// An abstraction for a support package generator that can generate a support package as a zip file.
    /// </summary>
    internal interface ISupportPackageGenerator
    {
        /// <summary>
        /// Generate a support package as a zip file at the specified directory based in the support package settings passed.
        /// </summary>
        /// <param name="supportPackage">A support package settings that will be generated.</param>
        /// <param name="targetZipFilePath">A zip file path where the support package will be generated.</param>
        /// <param name="cancellationToken">A cancellation token that will be used to signal when the operation wants to be cancelled.</param>
        /// <returns>An information about the generated support package zip if the generation was successfully.</returns>
        SupportPackageGenerationResult Generate(SupportPackage supportPackage,
                                                string targetZipFilePath,
                                                CancellationToken cancellationToken);
    }
}
