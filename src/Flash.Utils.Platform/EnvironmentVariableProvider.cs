/*
 * Passes reads and writes of environment variables for the current process straight to
 * System.Environment. An unset variable reads as null.
 */
using Flash.Utils.Platform.Interfaces;

namespace Flash.Utils.Platform
{
	public class EnvironmentVariableProvider : IEnvironmentVariableProvider
	{
		public string GetEnvironmentVariable(string variable) => Environment.GetEnvironmentVariable(variable);

		public void SetEnvironmentVariable(string key, string value) => Environment.SetEnvironmentVariable(key, value);
	}
}
