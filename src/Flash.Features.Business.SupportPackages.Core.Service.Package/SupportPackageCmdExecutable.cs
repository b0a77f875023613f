/*
 * Holds one command and its arguments, plus the entry name its output is filed under; no argument
 * is checked, so any of them may be null.
 */
namespace Flash.Features.Business.SupportPackages.Core.Service.Package
{
    internal sealed class SupportPackageCmdExecutable
    {
        public SupportPackageCmdExecutable(string entryName, string command, string args)
        {
            Command = command;
            Arguments = args;
            EntryName = entryName;
        }

        public string Arguments { get; }

        public string Command { get; }

        public string EntryName { get; }

        public override string ToString()
        {
            return $"--------------| {Command} {Arguments} |--------------";
        }
    }
}
