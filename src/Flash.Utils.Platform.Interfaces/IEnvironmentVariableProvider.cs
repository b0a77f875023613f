/*
 * Abstracts reading and setting environment variables by name.
 */
namespace Flash.Utils.Platform.Interfaces
{
	public interface IEnvironmentVariableProvider
	{
        string GetEnvironmentVariable(string variable);
	    void SetEnvironmentVariable(string key, string value);
    }
}
