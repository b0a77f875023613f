using Flash.DataModel.EventArguments;

namespace Flash.Features.Business.PlateProcessing.Abstractions;

/// <summary>
/// Queue buffer to store incoming FlashPlateInfoUpdateData from Indexers. 
/// </summary>
public interface IFlashPlateMessageBuffer
{
    /// <summary>
    /// Queueing the incoming Flash Message
    /// </summary>
    /// <param name="msg"></param>
    void Enqueue(FlashPlateInfoUpdateData msg);

    /// <summary>
    /// Dequeued  all items from queue message buffer
    /// </summary>
    /// <returns></returns>
    IEnumerable<FlashPlateInfoUpdateData> DequeueAll();

    /// <summary>
    /// dequeue first enqueue message.
    /// </summary>
    /// <returns>FlashPlateInfoUpdateData</returns>
    /// <exception cref="InvalidOperationException"></exception>
    FlashPlateInfoUpdateData Dequeue();
}
