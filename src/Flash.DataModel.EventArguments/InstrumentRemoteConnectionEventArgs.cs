/*
 * Event data carrying one flag that tells handlers whether the instrument is on a remote
 * connection.
 */
namespace Flash.DataModel.EventArguments
{
    public class InstrumentRemoteConnectionEventArgs : EventArgs
    {
        public InstrumentRemoteConnectionEventArgs(bool isOnRemoteConnection) => 
            this.IsOnRemoteConnection = isOnRemoteConnection;

        public bool IsOnRemoteConnection { get; }
    }
}
