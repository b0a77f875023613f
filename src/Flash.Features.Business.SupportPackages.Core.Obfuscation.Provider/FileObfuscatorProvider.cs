using System;
using System.Collections.Generic;
using System.IO;

namespace Flash.Features.Business.SupportPackages.Core.Obfuscation.Provider
{
    /// <summary>
    /// Settings files whose values must not leave the instrument: the built-in users' password hashes.
    /// Other files need no obfuscator (null).
    /// </summary>
    internal sealed class FileObfuscatorProvider : IFileObfuscatorProvider
    {
        private static readonly Dictionary<string, string[]> ObfuscatedProperties = new(StringComparer.OrdinalIgnoreCase)
        {
            { "HardcodedUsers.json", new[] { "PasswordHash" } }
        };

        public IFileObfuscator GetFileObfuscator(string filePath)
        {
            return ObfuscatedProperties.TryGetValue(Path.GetFileName(filePath), out string[] propertyNames)
                ? new JsonPropertiesObfuscator(filePath, propertyNames)
                : null;
        }
    }
}
