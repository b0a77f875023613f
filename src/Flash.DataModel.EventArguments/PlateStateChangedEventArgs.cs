/*
 * Event data for a plate whose state changed, with a flag saying whether the change should also
 * raise a notification.
 */
using Flash.DataModel.Plates;

namespace Flash.DataModel.EventArguments;

public sealed class PlateStateChangedEventArgs : EventArgs
{
    public PlateStateChangedEventArgs(IPlate plate, bool withNotification)
    {
        this.Plate = plate;
        this.WithNotification = withNotification;
    }

    public IPlate Plate { get; }

    public bool WithNotification { get; }
}
