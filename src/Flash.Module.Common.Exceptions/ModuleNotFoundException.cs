/*
 * Exception type that only passes a caller-supplied message to the base Exception.
 */
using System;

namespace Flash.Module.Common.Exceptions
{
    public class ModuleNotFoundException : Exception
    {
        public ModuleNotFoundException(string message) : base(message)
        {
        }
    }
}
