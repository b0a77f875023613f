namespace Talbetra.Flash.Common.Linux.Processes;

/// <summary>
/// Outcome of a process run to completion.
/// </summary>
public record ProcessResult(int ExitCode, string StandardOutput, string StandardError);
