// Stand-in for the Teldedex thermo controller driver, which drives a cycler through the Teldedex controller
// boards (stubs/InstrumentInterface). There are no boards here: creating one reports the cycler as absent.
// Compiled into Flash.csproj because it implements the program's IThermoController.
using System;
using InstrumentInterface;
using Talbetra.Flash.Common.Logger;
using Talbetra.Flash.Driver;
using Talbetra.Flash.Driver.Diagnostics;
using Talbetra.Flash.Driver.ThermoController;

namespace Flash.Driver.ThermoController
{
    public class TeldedexThermoController : IThermoController
    {
        public TeldedexThermoController(InstrumentFunction instrumentFunction, ThermoControllerSetting setting, ICSWLogger logger)
        {
            throw Absent(setting.TCDeviceID);
        }

        public event EventHandler DeviceStarted { add { } remove { } }
        public event EventHandler RampingStarted { add { } remove { } }
        public event EventHandler<CyclerMaintenanceCompletedEventArgs> CyclerMaintenanceCompleted { add { } remove { } }
        public event EventHandler<TCFinalTemperaturesDto> TemperatureReached { add { } remove { } }
        public event EventHandler<TCErrorCode> CyclerErrorOccurred { add { } remove { } }
        public event EventHandler<TCErrorCode> DeviceGenericErrorOccurred { add { } remove { } }
        public event EventHandler<TemperatureLoggingData> TemperatureLogUpdate { add { } remove { } }

        public float MaxRampSpeed => throw Absent();
        public float MaxTemperature => throw Absent();
        public float MinAmbientTemperature => throw Absent();
        public float MinRampSpeed => throw Absent();
        public float MinTemperature => throw Absent();
        public int EnableTimeout => throw Absent();
        public int RampingTimeoutPercentage => throw Absent();
        public string TCDeviceID => throw Absent();
        public uint CyclerDutyMinutes => throw Absent();

        public void Initialize() => throw Absent();
        public void Shutdown() => throw Absent();
        public void ClearFaults() => throw Absent();
        public DiagnosticInfo GetDiagnosticInfo() => throw Absent();
        public int GetHardwareVersion() => throw Absent();
        public string GetSerialNumber() => throw Absent();
        public Version GetVersion() => throw Absent();
        public void AbortMaintenanceProcess(CyclerMaintenanceType type) => throw Absent();
        public void Disable() => throw Absent();
        public void Enable() => throw Absent();
        public void EnableCalibrationCartridge() => throw Absent();
        public void DisableCalibrationCartridge() => throw Absent();
        public string GetCartridgeSerialNumber() => throw Absent();
        public void GetCyclerCartridgeTemperatures() => throw Absent();
        public byte GetCyclerMaintenanceStatus() => throw Absent();
        public void GetCyclerTemperatures() => throw Absent();
        public void GetStatus() => throw Absent();
        public float GetTemperature() => throw Absent();
        public void Restart() => throw Absent();
        public void SetTargetTemperature(float temperaturetarget, float rampRate) => throw Absent();
        public void SetTargetGradientTemperature(float[] targetGradient, float rampRate) => throw Absent();
        public void StartMaintenanceProcess(CyclerMaintenanceType type) => throw Absent();

        private static Exception Absent(string id = null) =>
            new TeldedexDeviceUnableToSendException($"Teldedex cycler {id}: the Teldedex controller boards are not present", -1);
    }
}
