/*
 * Immutable record of one labware definition file path, flagged as built-in or external, which the
 * files manager lists and the repository updater reads.
 */
namespace Flash.Features.Business.LabwareFiles.Core.FilesManager
{
    internal sealed class LabwareFilePath
    {
        public LabwareFilePath(string fileName, bool isExternal)
        {
            FileName = fileName;
            IsExternal = isExternal;
        }

        public string FileName { get; }
        public bool IsExternal { get; }

        public override string ToString()
        {
            var location = IsExternal ? "External" : "Built-in";
            return $"{location} | {FileName}";
        }
    }
}
