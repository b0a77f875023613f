namespace Flash.Utils.Processes;

/// <summary>
/// A process can be in different states, depending on what it's doing.
/// </summary>
public enum ProcessState
{
	/// <summary>
	/// The process is either running or ready to run.
	/// </summary>
	Running,

	/// <summary>
	/// The process is waiting for some event to occur.
	/// For example, the process may be waiting for keyboard input, disk IO, or a system call to return.
	/// The difference between the S and D state is that in the S state, the process is waiting for an event that can interrupt the process's wait.
	/// For example, if the process if waiting on keyboard input, and you press a key, the wait will be interrupted and the process will handle your key press.
	/// This is why the S state is called "interruptable sleep".
	/// </summary>
	InterruptableWait,

	/// <summary>
	/// The process is waiting for some event to occur, but this wait cannot be interrupted.
	/// For example, if the process is waiting for disk IO, you can type or move your mouse all you want, but the process won't be interrupted.
	/// This is why the D state is called "uninterruptable sleep".
	/// </summary>
	UninterruptableDiskWait,

	/// <summary>
	/// The process is dead, but it hasn't had its termination status processed by its parent yet (termination status was not reaped).
	/// </summary>
	Zombie,

	/// <summary>
	/// The process has been stopped by a signal.
	/// Typically, processes are temporarily stopped by pressing ctrl+z in a terminal.
	/// This incurs a SIGTSTP signal being delivered to the process.
	/// </summary>
	Traced,

	/// <summary>
	/// This state only arises in older versions of the Linux kernel, version 2.6 and earlier.
	/// In more modern systems, no processes should be left with the W status when top is run.
	/// </summary>
	Paging
}
