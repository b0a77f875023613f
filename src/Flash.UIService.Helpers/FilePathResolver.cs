using System;
using System.IO;
using System.Reflection;

namespace Flash.UIService.Helpers
{
    /// <summary>
    /// This class is a workaround to resolve the path to the configuration file.
    /// When running from the command line, Directory.GetCurrentDirectory() and AppContext.BaseDirectory are the same.
    /// However, when we run a program in the container, the directory that the application is running in is different from
    /// Directory.GetCurrentDirectory(), what makes the app crash when it tries to a config a configuration  (there is no appsettings.json in the
    /// path that the current app working directory is pointing to)
    /// </summary>
    public static class FilePathResolver
    {
        /// <summary>
        /// Returns the first full path that exists, or null if none does. The order is: the file as
        /// given, then the working directory, the app base directory and the executing assembly
        /// directory.
        /// </summary>
        public static string ResolvePath(string file)
        {
            if (File.Exists(file))
            {
                return Path.GetFullPath(file);
            }

            //check current directory
            string path = Path.Combine(Directory.GetCurrentDirectory(), file);
            path = Path.GetFullPath(path);
            if (File.Exists(path))
            {
                return path;
            }

            //check current assembly directory
            path = Path.Combine(AppContext.BaseDirectory, file);
            path = Path.GetFullPath(path);
            if (File.Exists(path))
            {
                return path;
            }

            //check the path of the assembly being called
            string executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // GetDirectoryName gives null or empty for an empty assembly location, so this last
            // probe is skipped then.
            if (!string.IsNullOrEmpty(executingDirectory))
            {
                path = Path.Combine(executingDirectory, file);
                path = Path.GetFullPath(path);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }
    }
}
