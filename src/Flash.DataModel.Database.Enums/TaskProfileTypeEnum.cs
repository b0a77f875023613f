/*
 * Task profile kinds under BaseEnum.ProfileType: 1001 to 1004, with None set apart at 1099; NONE,
 * IMAGE and TCB are aliases with the same numbers.
 */
using System.ComponentModel;

namespace Flash.DataModel.Database.Enums
{
    public enum TaskProfileTypeEnum
    {
        [Description("Prime-Roll Profile")]
        PrimingRolling = 1001,

        [Description("Thermocycle Profile")]
        Thermocycling = 1002,

        [Description("Capture Profile")]
        Imaging = 1003,

        [Description("Invalid profile !!!")]
        None = 1099,

        FA = 1004,

        NONE = None,
        IMAGE = Imaging,
        TCB = Thermocycling
    }
}
