using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.SupportPackages.Abstractions
{
    /// <summary>
    /// Support packages: a zip of the instrument's logs, settings and command outputs for a time range.
    /// </summary>
    public interface ISupportPackageService
    {
        /// <summary>
        /// Cancels the running export, upload or generation and blocks until it ends. The shown
        /// implementation always returns true.
        /// </summary>
        bool CancelExporting();

        Task<ServiceResponse> ExportToRemovable(DateTime fromDate, DateTime toDate);

        /// <summary>
        /// Builds the zip in the program's folder and leaves it there.
        /// </summary>
        SupportPackageGenerationResult GeneratePackage(DateTime since, DateTime until);

        /// <summary>
        /// Generates the package, uploads it, and deletes the temporary zip afterwards.
        /// </summary>
        Task<ServiceResponse> UploadToSuiteAsync(DateTime fromDate, DateTime toDate);
    }
}
