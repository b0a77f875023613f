/*
 * A concurrent queue of plate info updates: any thread can enqueue, and a consumer takes either
 * one message or everything present while it drains.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Flash.DataModel.EventArguments;
using Flash.Features.Business.PlateProcessing.Abstractions;

namespace Flash.Features.Business.PlateProcessing.Core;

internal sealed class FlashPlateMessageBuffer : IFlashPlateMessageBuffer
{
    private readonly ConcurrentQueue<FlashPlateInfoUpdateData> _queue = new();

    public void Enqueue(FlashPlateInfoUpdateData msg) => _queue.Enqueue(msg);

    public IEnumerable<FlashPlateInfoUpdateData> DequeueAll()
    {
        var messages = new List<FlashPlateInfoUpdateData>();
        // The loop stops at the first failed try, so messages enqueued during the drain may be
        // included; an empty queue gives an empty list, not null.
        while (_queue.TryDequeue(out var msg))
        {
            messages.Add(msg);
        }

        return messages;
    }

    /// <summary>
    /// Null means the queue was empty at the moment of the call.
    /// </summary>
    public FlashPlateInfoUpdateData Dequeue() => _queue.TryDequeue(out var msg) ? msg : null;
}
