namespace Talbetra.Flash.Driver.Arm;

/// <summary>
///     Settings of an arm; the derived settings hold the settings of its axes.
/// </summary>
public class ArmSetting
{
    /// <summary>
    ///     Name of the arm, the one sequences use.
    /// </summary>
    public string Name { get; set; }
}
