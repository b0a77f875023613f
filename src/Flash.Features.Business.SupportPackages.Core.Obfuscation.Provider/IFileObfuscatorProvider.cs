namespace Flash.Features.Business.SupportPackages.Core.Obfuscation.Provider
{
    /// <summary>
    /// An abstraction for a provider that return the file obfuscator needed for each file.
    /// </summary>
    internal interface IFileObfuscatorProvider
    {
        /// <summary>
        /// Find and return a file obfuscator for the file path passed.
        /// </summary>
        /// <param name="filePath">An absolute path for the file that needs obfuscation.</param>
        /// <returns>A file obfuscator for a specific file path.</returns>
        IFileObfuscator GetFileObfuscator(string filePath);
    }
}
