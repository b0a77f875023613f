/*
 * Defines EmbeddedAttribute as an empty sealed marker for classes, interfaces and delegates, whose
 * meaning lies only in its presence. Warnings are disabled for the whole file, and the attribute
 * is excluded from code coverage.
 */
#pragma warning disable
namespace Microsoft.CodeAnalysis
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    [global::System.AttributeUsageAttribute(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Interface |
        global::System.AttributeTargets.Delegate
    )]
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
