/*
 * Defines NullableAttribute and NullableContextAttribute in System.Runtime.CompilerServices, both
 * marked with Microsoft.CodeAnalysis.EmbeddedAttribute and excluded from code coverage.
 * NullableAttribute carries an array of byte flags, and NullableContextAttribute carries one byte.
 * Neither attribute allows multiple uses on one target or inheritance, and warnings are disabled
 * for the file.
 */
using System;

#pragma warning disable

namespace System.Runtime.CompilerServices
{
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    [global::System.AttributeUsageAttribute(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Property |
        global::System.AttributeTargets.Field |
        global::System.AttributeTargets.Event |
        global::System.AttributeTargets.Parameter |
        global::System.AttributeTargets.ReturnValue |
        global::System.AttributeTargets.GenericParameter,
        AllowMultiple= false,
        Inherited= false
    )]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// This is a public readonly field rather than a property, and it is set only by the two
        /// constructors below.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single byte in a one-element array, so for example an input of 1 becomes { 1
        /// }.
        /// </summary>
        public NullableAttribute(byte f) => NullableFlags = new[] { f };

        /// <summary>
        /// Stores the given array reference as is, so later changes to that array show through
        /// NullableFlags.
        /// </summary>
        public NullableAttribute(byte[] f) => NullableFlags = f;
    }

    [global::Microsoft.CodeAnalysis.EmbeddedAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    [global::System.AttributeUsageAttribute(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Struct |
        global::System.AttributeTargets.Method |
        global::System.AttributeTargets.Interface |
        global::System.AttributeTargets.Delegate,
        AllowMultiple= false,
        Inherited= false
    )]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Holds the single flag given to the constructor, read directly as a public field.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte f) => Flag = f;
    }
}
