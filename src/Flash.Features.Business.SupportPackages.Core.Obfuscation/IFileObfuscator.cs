namespace Flash.Features.Business.SupportPackages.Core.Obfuscation
{
    /// <summary>
    /// An abstraction for a file obfuscator that can obfuscate a file for a possible support package.
    /// </summary>
    interface IFileObfuscator
    {
        /// <summary>
        /// An absolute path to a file that will be obfuscated.
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Obfuscate an entire file content.
        /// </summary>
        /// <param name="fileContent">A full text of the file content that will be obfuscated.</param>
        /// <returns>A full text of the file content obfuscated.</returns>
        string Obfuscate(string fileContent);
    }
}
