/*
 * Event data naming a removed plate. The optional flag, false by default, marks a removal that was
 * only a change of position.
 */
using Flash.DataModel.Plates;

namespace Flash.DataModel.EventArguments;

public sealed class PlateRemovedEventArgs : EventArgs
{
    public PlateRemovedEventArgs(IPlate plate, bool platePositionChangedOnly = false)
    {
        this.Plate = plate;
        this.PlatePositionChangedOnly = platePositionChangedOnly;
    }

    public IPlate Plate { get; }

    public bool PlatePositionChangedOnly { get; }
}
