/*
 * Returns the entry assembly's version; a null entry assembly throws.
 */
using System.Reflection;

namespace Flash.Utils.Application;

public static class AssemblyUtil
{
	public static Version? GetVersion() => Assembly.GetEntryAssembly()!.GetName().Version;
}
