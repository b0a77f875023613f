namespace Talbetra.Flash.Common.Linux.Processes;

/// <summary>
/// System process launcher. Abstraction of functionality provided by System.Diagnostics.Process
/// </summary>
public interface IProcessLauncher
{
	/// <summary>
	/// Runs a process and waits for completion
	/// </summary>
	/// <returns>Process result containing ExitCode, StandardOutput, StandardError </returns>
	ProcessResult RunToCompletion(string fileName, string args);

	/// <summary>
	/// Runs a process with admin rights and waits for completion
	/// </summary>
	/// <returns>Process result containing ExitCode, StandardOutput, StandardError </returns>
	ProcessResult RunToCompletionAsSuperUser(string fileName, string args);

	/// <summary>
	/// Opens a bash terminal and passes on all the arguments. Waits for completion.
	/// Example- RunToCompletionUsingBash("ls")
	/// </summary>
	/// <param name="bashArgs"></param>
	/// <param name="logErrorsOnly">
	///     if logged items should only be printed out when there is an error.
	///		when true - reduces amount of logs created.
	///		that is desirable when poll launches this method and would like to 
	///		reduce amount of logs that is being written.
	///		when false (default) - log all messages that were emitted from the launched proccess.
	/// </param>
	/// <returns>Process result containing ExitCode, StandardOutput, StandardError </returns>
	ProcessResult RunToCompletionUsingBash(string bashArgs, bool logErrorsOnly = false);
}
