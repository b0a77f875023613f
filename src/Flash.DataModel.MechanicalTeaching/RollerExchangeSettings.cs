/*
 * Roller exchange configuration wrapping the pressure-arm unclamp settings, which carry no
 * Required marker in JSON.
 */
using Flash.Common.Configuration;

namespace Flash.DataModel.MechanicalTeaching;

public class RollerExchangeSettings : ConfigJson<RollerExchangeSettings>
{
    public PressureArmUnclamp PressureArmUnclamp { get; set; }
}
