using System;

namespace Flash.Common.Infrastructure.Attributes
{
    /// <summary>
    /// Marks a method as the handler of a numbered instrument command.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UveCommandAttribute : Attribute
    {
        public UveCommandAttribute(int commandId)
        {
            CommandId = commandId;
        }

        public int CommandId { get; }
    }
}
