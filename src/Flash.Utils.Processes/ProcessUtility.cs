using System.ComponentModel;
using System.Diagnostics;

namespace Flash.Utils.Processes;

public static class ProcessUtility
{
    /// <summary>
    ///     Runs the program through sudo without a password prompt and waits for it to end.
    /// </summary>
    /// <returns>Its exit code, -1 when it could not be started; <paramref name="output" /> holds what it wrote.</returns>
    public static int RunProcessAsSuperUser(string app, string args, out string output)
    {
        var startInfo = new ProcessStartInfo("sudo", $"-n {app} {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        try
        {
            using var process = Process.Start(startInfo)!;
            var standardError = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd() + standardError.Result;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Win32Exception e)
        {
            output = e.Message;
            return -1;
        }
    }
}
