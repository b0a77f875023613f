using System.Collections.Generic;

namespace Flash.Configuration
{
    /// <summary>
    /// The plate types of the calibration plates (Config/CalibrationPlateTypes.json), by calibration name.
    /// Plates of these types are not offered for experiments.
    /// </summary>
    public class CalibrationPlateTypeConfigJson : Dictionary<string, string>
    {
    }
}
