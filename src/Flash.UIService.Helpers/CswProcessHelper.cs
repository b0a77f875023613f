/*
 * Counts or terminates the processes that share the current process's name. It uses
 * System.Diagnostics on Windows and LinuxProcessHandler on other platforms, and the platform is
 * re-checked on each use of IsWindows.
 */
using Flash.Utils.Processes;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Flash.UIService.Helpers
{
    public static class CswProcessHelper
    {
        private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static int CountInstances()
        {
            string processName = Process.GetCurrentProcess().ProcessName;

            // The count includes the current process, so a single running instance returns 1.
            return IsWindows ? Process.GetProcessesByName(processName).Length : LinuxProcessHandler.GetProcessesByName(processName).Length;
        }

        public static void KillOtherInstances()
        {
            Process currentProcess = Process.GetCurrentProcess();

            if (IsWindows)
            {
                // Filtering by Id keeps the current process off the kill list, so only the other
                // instances with the same name are terminated.
                Process[] preExistingProcesses = Process.GetProcessesByName(currentProcess.ProcessName).
               Where(x => x.Id != currentProcess.Id).ToArray();

                foreach (Process process in preExistingProcesses)
                    process.Kill();
            }
            else
            {
                LinuxProcessHandler[] preExistingProcesses = LinuxProcessHandler.GetProcessesByName(currentProcess.ProcessName).
                    Where(x => x.Id != currentProcess.Id).ToArray();

                foreach (LinuxProcessHandler process in preExistingProcesses)
                    process.Kill();
            }

        }
    }
}
