/*
 * Declares the disk check used by the logging wrappers; its caller-info parameters default to the
 * calling location when they are not passed.
 */
using System;
using System.Runtime.CompilerServices;

namespace Flash.Features.LowLevel.Logging.Core
{
    internal interface IDiskSpaceSaver
    {
        void ExecuteIfEnoughDiskSpaceIsFree(
            Action action,
            int minimumDiskSpaceRequiredInMegabytes,
            [CallerFilePath] string filePath = "",
            [CallerMemberName] string methodName = "",
            [CallerLineNumber] int lineNumber = 0
        );
    }
}
