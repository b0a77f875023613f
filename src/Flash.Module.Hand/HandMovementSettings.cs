using Flash.Common.Coordinate;

namespace Flash.Module.Hand;

public class HandMovementSettings
{
    /// <summary>
    /// The hand will be moved to the coordinate based on the order that defined in this collection.
    /// </summary>
    public IList<Axis> AxisExecutionOrder { get; init; } = new List<Axis>()
    {
        Axis.Y,
        Axis.X,
        Axis.Z
    };

    /// <summary>
    /// NaN marks the value as unset; test it with double.IsNaN, because NaN never equals NaN.
    /// </summary>
    public double Velocity { get; init; } = double.NaN;

    public double Acceleration { get; init; } = double.NaN;

    public bool SequentialAxisMove { get; init; } = false;

    public override string ToString()
    {
        // An empty separator joins the axes back to back.
        return
            $"vel ={Velocity}, acc ={Acceleration}, sequentialAxis ={SequentialAxisMove}, executionOrder={string.Join("", AxisExecutionOrder)}";
    }
}
