/*
 * Records whether a device needs a firmware update, its outcome, and the required firmware
 * version.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using Talbetra.Flash.Driver;

namespace Flash.Storages.Entities.Models;

[ExcludeFromCodeCoverage]
public class FirmwareUpdateInfo
{
    public bool FirmwareUpdateRequired { get; set; }
    /// <summary>
    /// Null means no outcome is recorded.
    /// </summary>
    public bool? FirmwareUpdateSuccessful { get; set; }
    public DeviceType DeviceType { get; set; }
    public int Id { get; set; }

    [Required]
    public string FirmwareVersion { get; set; }
}
