/*
 * A hosted background loop drains the shared buffer and then waits half a second, repeating until
 * the host's stopping token is cancelled. Each drained update is awaited in turn, by drawer id and
 * slot index, so updates go out in queue order. A failing notification is logged and the loop
 * moves on to the next message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Microsoft.Extensions.Hosting;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Core;

/// <summary>
/// Sends the plate info updates queued in the <see cref="IFlashPlateMessageBuffer"/> to the plate store (and so to the UI).
/// </summary>
internal sealed class FlashPlateMessageBufferManager : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);

    private readonly IFlashPlateMessageBuffer _buffer;
    private readonly IFlashPlateUpdateNotifier _notifier;
    private readonly ICSWLogger _logger;

    public FlashPlateMessageBufferManager(IFlashPlateMessageBuffer buffer, IFlashPlateUpdateNotifier notifier, ICSWLogger logger)
    {
        _buffer = buffer;
        _notifier = notifier;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            foreach (var msg in _buffer.DequeueAll())
            {
                try
                {
                    await _notifier.NotifyUpdatePlateAt(msg.DrawerId, msg.SlotIndex, msg.FlashPlateInfo);
                }
                catch (Exception ex)
                {
                    // Logging instead of rethrowing keeps one failed update from ending the
                    // background service and losing the rest of the batch.
                    _logger.LogException($"Plate info update of D{msg.DrawerId}S{msg.SlotIndex} failed", ex);
                }
            }

            try
            {
                // Cancellation during the wait ends the loop quietly instead of faulting
                // ExecuteAsync.
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
