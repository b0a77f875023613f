/*
 * Event data telling handlers whether the instrument is rebooting.
 */
namespace Flash.DataModel.EventArguments;

public class InstrumentIsRebootingEventArgs : EventArgs
{
    public InstrumentIsRebootingEventArgs(bool isRebooting) =>
        this.IsRebooting = isRebooting;

    public bool IsRebooting { get; }
}
