using System.Diagnostics;

namespace Flash.Utils.Processes;

public static class ProcessOutput
{
    /// <summary>
    ///     Runs the program, hands each line it writes (its output, then its error output) to <paramref name="onLine" />
    ///     and waits for it to end; it is killed when <paramref name="token" /> is cancelled.
    ///     Throws <see cref="System.ComponentModel.Win32Exception" /> when the program cannot be started.
    /// </summary>
    public static void ReadLines(string app, string args, Action<string> onLine, CancellationToken token)
    {
        var startInfo = new ProcessStartInfo(app, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        using Process process = Process.Start(startInfo)!;
        using CancellationTokenRegistration registration = token.Register(() => process.Kill(true));
        Task<string> errorOutput = process.StandardError.ReadToEndAsync();
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null)
        {
            onLine(line);
        }

        process.WaitForExit();
        foreach (string errorLine in errorOutput.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            onLine(errorLine);
        }
    }
}
