using System;

namespace Flash.DataModel;

/// <summary>
/// Attribute used to mark NuGet packages with their current version.
/// The 'current' property is to be edited manually on every release/publish.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class VersionAttribute : Attribute
{
    /// <summary>
    /// The value is stored as given, never parsed or checked.
    /// </summary>
    public VersionAttribute(string current)
    {
        Current = current;
    }

    public string Current { get; }
}
