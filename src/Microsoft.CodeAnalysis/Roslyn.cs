#pragma warning disable CA1050 // Declare types in namespaces
#nullable enable 

using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// It's an implementation detail and is not meant to be used by consumer code.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// It's an implementation detail and is not meant to be used by consumer code.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event |
        AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one flag per type component. A single-element array applies its flag to the whole
        /// type.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is wrapped in a one-element array, so readers always go through
        /// NullableFlags.
        /// </summary>
        public NullableAttribute(byte value) => NullableFlags = new[] { value };
        public NullableAttribute(byte[] value) => NullableFlags = value;
    }

    /// <summary>
    /// It's an implementation detail and is not meant to be used by consumer code.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Struct | AttributeTargets.Interface |
        AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Flag is the default nullability for members that carry no NullableAttribute of their
        /// own.
        /// </summary>
        public NullableContextAttribute(byte value) => Flag = value;
    }
}
