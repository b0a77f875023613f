/*
 * Finds processes by command name by scanning the numeric directories of /proc and comparing each
 * one's comm file. A found process can then be killed through Process.
 */
using System.Diagnostics;

namespace Flash.Utils.Processes;

/// <summary>
/// A process found through procfs by its command name (/proc/[pid]/comm).
/// </summary>
public class LinuxProcessHandler
{
	private const string PROC_DIRECTORY = "/proc";
	private const int COMM_MAX_LENGTH = 15;

	public LinuxProcessHandler(int id)
	{
		Id = id;
	}

	public int Id { get; }

	public static LinuxProcessHandler[] GetProcessesByName(string processName)
	{
		// comm holds at most 15 characters, so a longer name is cut to its first 15 before
		// comparing.
		string name = processName.Length > COMM_MAX_LENGTH ? processName[..COMM_MAX_LENGTH] : processName;
		var result = new List<LinuxProcessHandler>();
		foreach (string directory in Directory.EnumerateDirectories(PROC_DIRECTORY))
		{
			if (!int.TryParse(Path.GetFileName(directory), out int pid))
			{
				continue;
			}

			try
			{
				// Trim drops the newline that ends the comm file.
				if (File.ReadAllText(Path.Combine(directory, "comm")).Trim() == name)
				{
					result.Add(new LinuxProcessHandler(pid));
				}
			}
			catch (IOException)
			{
				// the process ended while it was read
			}
		}

		return result.ToArray();
	}

	public void Kill()
	{
		using Process process = Process.GetProcessById(Id);
		process.Kill();
	}
}
