/*
 * Reports whether the process runs on Linux, and builds a one-line description of the machine from
 * runtime information.
 */
using System;
using System.Runtime.InteropServices;

namespace Flash.Common.Services.SystemInfo.Abstractions
{
    public interface ISystemInformationProvider
    {
        /// <summary>
        /// One line about the machine: operating system, runtime, processors and host name.
        /// </summary>
        string GetSystemInformation();

        bool IsLinux { get; }
    }

    public sealed class SystemInformationProvider : ISystemInformationProvider
    {
        public bool IsLinux => OperatingSystem.IsLinux();

        public string GetSystemInformation()
        {
            // Shape: OS description (architecture), runtime description, N processors, host name.
            // N is the logical processor count visible to the process.
            return $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), " +
                   $"{RuntimeInformation.FrameworkDescription}, {Environment.ProcessorCount} processors, host {Environment.MachineName}";
        }
    }
}
