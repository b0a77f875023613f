/*
 * Names the arm axes; JSON writes each member as its name string.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Talbetra.Flash.Driver.Arm;

[JsonConverter(typeof(StringEnumConverter))]
public enum ArmAxes
{
    X,
    Y,
    Z,
    Axis1,
    Axis2
}
