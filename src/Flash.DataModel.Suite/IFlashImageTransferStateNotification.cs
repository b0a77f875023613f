/*
 * A notification that also carries a plate barcode and an IsCompleted flag.
 */
namespace Flash.DataModel.Suite
{
    /// <summary>
    /// IFlashNotification derivative
    /// </summary>
    public interface IFlashImageTransferStateNotification : IFlashNotification
    {
        bool IsCompleted { get; }

        string Barcode { get; }
    }
}
