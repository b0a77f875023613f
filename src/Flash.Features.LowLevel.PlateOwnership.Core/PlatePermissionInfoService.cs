/*
 * Decides whether the logged-in user may perform a permission-guarded action on a plate, and
 * returns a Result instead of a boolean. The plate is re-read from the repository by its barcode,
 * so ownership is judged on the stored data rather than on the passed object. Access is granted
 * for the broader "all" form of the permission, or for the permission itself together with
 * ownership of the plate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Suite;
using Flash.Features.LowLevel.PlateOwnership.Abstractions;
using Flash.Features.LowLevel.PlateOwnership.Core.Extensions;
using Flash.Storages.PlateStore.Abstractions;
using JetBrains.Annotations;

namespace Flash.Features.LowLevel.PlateOwnership.Core
{

    public class PlatePermissionInfoService : IPlatePermissionInfoService
    {
        private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
#pragma warning disable CA1823
        private readonly ILoggedUserService _loggedUserService;
#pragma warning restore CA1823
        /// <summary>
        /// Maps each self-scoped action permission to its all-plates counterpart; permissions
        /// absent from this map have no escalated form.
        /// </summary>
        private readonly IDictionary<NorvoLioPermission, NorvoLioPermission> _escalatedPermissions = new Dictionary<NorvoLioPermission, NorvoLioPermission>()
        {
            { NorvoLioPermission.QLAbortSelf, NorvoLioPermission.QLAbortAll },
            { NorvoLioPermission.QLPauseSelf, NorvoLioPermission.QLPauseAll },
            { NorvoLioPermission.QLResumeSelf, NorvoLioPermission.QLResumeAll }
        };

        public PlatePermissionInfoService(IFlashPlateInfoRepository flashPlateInfoRepository,
            ILoggedUserService loggedUserService)
        {
            _loggedUserService = loggedUserService;
            _flashPlateInfoRepository = flashPlateInfoRepository;
        }

        public Result UserHasPermissionToPlate([NotNull] FlashPlateInfo flashPlate, NorvoLioPermission permission)
        {
            if (flashPlate == null)
            {
                throw new ArgumentNullException(nameof(flashPlate));
            }

            // A plate missing from the repository yields PlateNotFound before any permission is
            // checked.
            var flashPlateInfo = this._flashPlateInfoRepository.GetPlateInfoByBarcode(flashPlate.Barcode);
            return flashPlateInfo == null
                ? new PlateNotFound()
                : this.VerifyPermission(flashPlateInfo, permission);
        }

        private NorvoLioPermission GetEscalatedPermission(NorvoLioPermission permission)
        {
            // On a miss, TryGetValue leaves the out value at the enum's default, and
            // VerifyPermission then checks that value like any other permission.
            this._escalatedPermissions.TryGetValue(permission, out var escalatedPermission);
            return escalatedPermission;
        }

        private bool UserHasPermission(NorvoLioPermission permission)
        {
            var permissions = _loggedUserService.UserPermissions;
            // Compares by enum name, so the user's permission strings must equal the declared
            // names exactly, including case.
            return permissions.Any(p => p == permission.GetPermissionName());
        }

        private bool UserIsPlateOwner(FlashPlateInfo plate)
        {
            var userName = _loggedUserService.UserName;
            // A blank user name never counts as an owner, and owner names are compared with exact,
            // case-sensitive string equality.
            return !string.IsNullOrWhiteSpace(userName) && plate.PlateOwners.Any(x => x.Name == userName);
        }

        private Result VerifyPermission(FlashPlateInfo flashPlate, NorvoLioPermission permission)
        {
            var escalatedPermission = this.GetEscalatedPermission(permission);

            // Example: for QLPauseSelf, a user holding QLPauseAll passes on any plate, while a
            // user holding only QLPauseSelf passes only on plates they own.
            return (this.UserHasPermission(escalatedPermission) || (this.UserHasPermission(permission) && this.UserIsPlateOwner(flashPlate)))
                ? new OkResult()
                : new UnauthorizedResult();
        }

    }
}
