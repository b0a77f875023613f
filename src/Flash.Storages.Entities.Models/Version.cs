/*
 * Holds a single current version string.
 */
using System.Diagnostics.CodeAnalysis;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class Version
{
    public string Current { get; set; }
}
