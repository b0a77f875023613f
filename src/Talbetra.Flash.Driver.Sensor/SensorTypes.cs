namespace Talbetra.Flash.Driver.Sensor;

/// <summary>
/// Numbers are explicit from 0 to 4, and the simulation kind is last. New kinds need new numbers so
/// the existing ones stay stable.
/// </summary>
public enum SensorTypes
{
    /// <summary>
    ///     Teldedex sensor type for checking plate in door module panel.
    /// </summary>
    TeldedexPlateModule = 0,

    /// <summary>
    ///     Teldedex sensor type for checking plate in door teaching tray.
    /// </summary>
    TeldedexPlateTeaching = 1,

    /// <summary>
    ///     Teldedex sensor type for checking plate in door long barcode reader.
    /// </summary>
    TeldedexPlateSealing = 2,

    /// <summary>
    ///     Teldedex sensor type for checking plate in drawer.
    /// </summary>
    TeldedexPlateDrawer = 3,

    /// <summary>
    ///     True false simulation based on internal toggle variable
    /// </summary>
    TrueFalseSimulation = 4
}
