/*
 * Contract every instrument module meets: an ID, a name and a type, booking by one ICommand, a
 * fault state with an error code, device info and diagnostics. Debug info and exclusion come from
 * its base interfaces.
 */
using Flash.Common.ServiceResponse;
using System;
using System.Collections.Generic;

namespace Flash.DataModel.Modules
{
    /// <summary>
    /// Instrument module
    /// </summary>
    public interface IModule : IModuleWithDebugInfos, IExcludableModule
    {
        event EventHandler OnFaultCleared;

        bool Booked { get; }

        bool IsFaulted { get; }

        ICommand BookedBy { get; set; }

        int ID { get; }

        ModuleType ModuleType { get; }

        ServiceResponseCode ErrorCode { get; }

        string Name { get; }

        void ClearFault();

        IEnumerable<DeviceBasicInfo> GetDevicesInfo();

        string GetDiagnostics();

        void ResetDevicesInfo();

        void SetFault(ServiceResponseCode errorCode);

        /// <summary>
        /// This overload also chooses whether a sound plays when the error is set.
        /// </summary>
        void SetFault(ServiceResponseCode errorCode, bool playSoundWhenError);

        ServiceResponseCode StillDetectedError { get; }

        ServiceResponseCode NotDetectedError { get; }
    }
}
