using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.SoftwareUpdate.Abstractions
{
    /// <summary>
    /// Prepares a software update from the "update" folder of the removable disk: the package is copied
    /// to the instrument and a support package is exported to the disk; installing it is done outside.
    /// </summary>
    public interface IUpdateService
    {
        void CancelPreparingUpdate();

        /// <summary>
        /// The version of the package found on the removable disk; null if none is found or a preparation is running.
        /// </summary>
        PackageInfo GetPackageInfo();

        PrepareUpdateStatusInfo GetPreparingUpdateStatus();

        bool IsEnoughSpaceForUpdate();

        Task<bool> TryStartPreparingUpdate(out ServiceResponseCode serviceResponseCode, out string failureMessage);
    }
}
