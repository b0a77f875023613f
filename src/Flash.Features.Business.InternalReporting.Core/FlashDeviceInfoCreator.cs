/*
 * Builds a snapshot of the device for internal reporting: LAN info, whether a primary removable
 * disk is present, current error notifications, a numbered entry per module, drawer booking flags,
 * disk-space availability and system settings. Create wraps CreateImpl, so any exception is logged
 * and the caller gets null rather than an exception. Each module entry comes from BuildModuleInfo,
 * which turns the module type into a fixed response string. GetHardcodedUserInfo only forwards to
 * the users provider.
 */
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.DataModel.EventArguments;
using Flash.DataModel.Modules;
using Flash.DataModel.Service;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.NetworkConfigurator.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Features.Business.SystemSettingsManager.Abstractions;
using Flash.Features.LowLevel.HardcodedUsers.Abstractions;
using Flash.Features.LowLevel.Logging.Abstractions;
using Flash.Module.Drawer;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.InternalReporting.Core;

public sealed class FlashDeviceInfoCreator : IFlashDeviceInfoCreator
{
    private readonly IResourcesAvailabilityChecker _resourcesAvailabilityChecker;
    private readonly IFlashErrorNotification _flashErrorNotification;
    private readonly IHardcodedUsersProvider _hardcodedUsersProvider;
    private readonly IRemovableDiskService _removableDiskService;
    private readonly ISystemSettingsReader _systemSettingsReader;
    private readonly INetworkService _networkService;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly ICSWLogger _logger;

    public FlashDeviceInfoCreator(IHardwareInfo hardwareInfo, IFlashErrorNotification flashErrorNotification, 
        IRemovableDiskService removableDiskService, IHardcodedUsersProvider hardcodedUsersProvider, 
        IResourcesAvailabilityChecker resourcesAvailabilityChecker, ISystemSettingsReader systemSettingsReader, 
        ICSWLogger logger, INetworkService networkService)
    {
        logger.LogInfo("Creating new instance of FlashDeviceInfoCreator.");

        _logger = logger;
        _networkService = networkService;
        _hardwareInfo = hardwareInfo;
        _flashErrorNotification = flashErrorNotification;
        _removableDiskService = removableDiskService;
        _hardcodedUsersProvider = hardcodedUsersProvider;
        _resourcesAvailabilityChecker = resourcesAvailabilityChecker;
        _systemSettingsReader = systemSettingsReader;
    }

    /// <summary>
    /// Returns null when anything in CreateImpl throws, for example a repeated drawer name in the
    /// booked-drawers dictionary; the exception is only logged, so callers must handle a null
    /// result.
    /// </summary>
    public FlashDeviceInfo Create()
    {
        try
        {
            return CreateImpl();
        }
        catch (Exception e)
        {
            _logger.LogException("During preparing device information exception was thrown: ", e);
        }

        return null;
    }

    public HardcodedUserInfo GetHardcodedUserInfo()
    {
        return _hardcodedUsersProvider.GetHardcodedUserInfo();
    }

    private FlashDeviceInfo CreateImpl()
    {
        var lanInfo = _networkService.GetLanInfo();
        // Only the presence of a primary removable disk is reported, not which disk it is.
        var isUsbDriveConnected = _removableDiskService.GetPrimaryRemovableDisk() != null;
        var errorStatus = _flashErrorNotification.GetErrorNotification();

        var modules = new List<FlashModuleInfo>();
        // ModuleNumber is 1-based and follows insertion order: drawers, hand, barcode scanner,
        // primer roller, thermocyclers, imager. With two drawers and two thermocyclers the numbers
        // are drawers 1-2, hand 3, scanner 4, primer roller 5, thermocyclers 6-7 and imager 8.
        var index = 1;
        
        foreach (IDrawerModule drawer in _hardwareInfo.DrawerModules)
        {
            // Drawers report their raw state name instead of the Faulted/Run/Idle string, and they
            // are the only modules that pass slot error codes.
            modules.Add(BuildModuleInfo(index++, drawer, drawer.CurrentState.ToString(), drawer.SlotsErrorCode));
        }
        
        // Keyed by drawer name; ToDictionary throws on a repeated name, which makes Create return
        // null.
        var bookedDrawers = _hardwareInfo.DrawerModules.ToDictionary(c => c.Name, x => x.IsExternallyBooked);

        modules.Add(BuildModuleInfo(index++, _hardwareInfo.HandModule, ModuleStateToResponseString(_hardwareInfo.HandModule)));
        modules.Add(BuildModuleInfo(index++, _hardwareInfo.BarcodeScannerModule, ModuleStateToResponseString(_hardwareInfo.BarcodeScannerModule)));
        modules.Add(BuildModuleInfo(index++, _hardwareInfo.PrimerRollerModule, ModuleStateToResponseString(_hardwareInfo.PrimerRollerModule)));
        foreach (var tc in _hardwareInfo.ThermoCyclerModules)
        {
            modules.Add(BuildModuleInfo(index++, tc, ModuleStateToResponseString(tc)));
        }

        // There is no post-increment because the imager is the last entry and takes the final
        // number.
        modules.Add(BuildModuleInfo(index, _hardwareInfo.ImagerModule, ModuleStateToResponseString(_hardwareInfo.ImagerModule)));

        var hasEnoughSpace = _resourcesAvailabilityChecker.HasFreeDiskSpaceToRunAllPlates();

        var flashInfo = new FlashInfo
        {
            FlashModuleInfo = modules,
            StorageHasEnoughSpace = hasEnoughSpace,
            RemovableDiskConnected = isUsbDriveConnected,
            LanInfo = lanInfo,
            BookedDrawers = bookedDrawers
        };

        var flashSettings = _systemSettingsReader.GetSettings();

        return new FlashDeviceInfo(flashInfo, errorStatus, flashSettings);
    }

    /// <summary>
    /// A null slotsErrorCode becomes an empty array, so SlotsErrorCode in the result is never null.
    /// </summary>
    private static FlashModuleInfo BuildModuleInfo(int moduleInfoId, IModule module, string status, IEnumerable<Common.ServiceResponse.ServiceResponseCode> slotsErrorCode = null)
    {
        return new FlashModuleInfo
        {
            Id = module.ID,
            ModuleNumber = moduleInfoId,
            Status = status,
            Type = ModuleTypeToResponseString(module.ModuleType),
            Name = module.Name,
            ErrorCode = module.ErrorCode,
            SlotsErrorCode = slotsErrorCode ?? Array.Empty<Common.ServiceResponse.ServiceResponseCode>()
        };
    }

    /// <summary>
    /// A module type not listed here maps to an empty string instead of throwing.
    /// </summary>
    private static string ModuleTypeToResponseString(ModuleType type) => type switch
    {
        ModuleType.HandModule => "V2PlateShuttleModule",
        ModuleType.PrimerRollerModule => "FlashPrimerRollerModule",
        ModuleType.ThermoCyclerModule => "V2ThermoCyclerModule",
        ModuleType.ImagerModule => "V2ImagerModule",
        ModuleType.DrawerModule => "V2PsrModule",
        ModuleType.BarcodeScannerModule => "FlashBarcodeScannerModule",
        _ => string.Empty
    };

    /// <summary>
    /// Faulted takes precedence over booking, so a booked module that is also faulted reports
    /// Faulted; only a booked module that is not faulted reports Run.
    /// </summary>
    private static string ModuleStateToResponseString(IModule module) => module.IsFaulted ? "Faulted" : module.Booked ? "Run" : "Idle";
}
