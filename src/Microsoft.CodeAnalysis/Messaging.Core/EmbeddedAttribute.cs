#pragma warning disable 1591

namespace Microsoft.CodeAnalysis
{

    /// <summary>
    /// This class is for compability when building library using .NET 5
    /// ref: https://github.com/dotnet/roslyn/issues/51337#issuecomment-772065962
    /// </summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        /// <summary>
        /// Parameterless, so the attribute is applied as [Embedded] with no arguments.
        /// </summary>
        public EmbeddedAttribute() { }
    }
}
