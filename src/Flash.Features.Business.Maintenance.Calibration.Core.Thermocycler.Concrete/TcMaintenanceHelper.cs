/*
 * Wraps thermocycler calibration-cartridge enable, disable and restart calls with a fixed
 * five-second blocking pause, placed after enabling but before disabling or restarting.
 */
using Flash.DataModel.Modules;
using Flash.Module.Thermocycler;

namespace Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;

internal static class TcMaintenanceHelper
{
    private const int WAIT_TIME_SECONDS = 5;

    internal static void EnableCartridge(ITCModule tcModule)
    {
        tcModule.EnableCalibrationCartridge();
        // Blocks the calling thread, so callers continue only after the pause.
        Thread.Sleep(TimeSpan.FromSeconds(WAIT_TIME_SECONDS));
    }

    internal static void DisableCartridge(ITCModule tcModule)
    {
        if (tcModule.CurrentState != TCModuleState.Clamped) // a faulted cycler takes no cartridge command
            return;

        // The pause happens only when the module is Clamped; otherwise nothing waits.
        Thread.Sleep(TimeSpan.FromSeconds(WAIT_TIME_SECONDS));
        tcModule.DisableCalibrationCartridge();
    }

    internal static void RestartThermoCycler(ITCModule tcModule)
    {
        Thread.Sleep(TimeSpan.FromSeconds(WAIT_TIME_SECONDS));
        tcModule.Restart();
    }
}
