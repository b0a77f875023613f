using System.Collections.Generic;
using Flash.Common.ServiceResponse;
using Flash.Configuration;

namespace Flash.DataModel.Service
{
    /// <summary>
    /// The instrument's status for the UI: its modules, storage and network, the errors it reports and its system settings.
    /// </summary>
    public class FlashDeviceInfo
    {
        public FlashDeviceInfo(FlashInfo flashInfo, IEnumerable<IServiceResponse> errorStatus, SystemSettings settings)
        {
            FlashInfo = flashInfo;
            ErrorStatus = errorStatus;
            Settings = settings;
        }

        public FlashInfo FlashInfo { get; }

        public IEnumerable<IServiceResponse> ErrorStatus { get; }

        public SystemSettings Settings { get; }
    }

    public class FlashInfo
    {
        public List<FlashModuleInfo> FlashModuleInfo { get; set; }

        public bool StorageHasEnoughSpace { get; set; }

        public bool RemovableDiskConnected { get; set; }

        public LanInfo LanInfo { get; set; }

        /// <summary>
        /// Per drawer name: booked by the lab automation.
        /// </summary>
        public Dictionary<string, bool> BookedDrawers { get; set; }
    }

    public class FlashModuleInfo
    {
        public int Id { get; set; }

        public int ModuleNumber { get; set; }

        public string Status { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public ServiceResponseCode ErrorCode { get; set; }

        public IEnumerable<ServiceResponseCode> SlotsErrorCode { get; set; }
    }

    /// <summary>
    /// The instrument's wired network: host name, IPv4 address and MAC address of its first interface that is up.
    /// </summary>
    public class LanInfo
    {
        public string HostName { get; set; }

        public string IpAddress { get; set; }

        public string MacAddress { get; set; }
    }

    /// <summary>
    /// The built-in users (who log in locally): their names.
    /// </summary>
    public class HardcodedUserInfo
    {
        public IReadOnlyList<string> UserNames { get; set; }
    }
}
