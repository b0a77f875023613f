/*
 * Keeps the current list of plates in the instrument. On each recalculation it rebuilds every
 * plate's total and elapsed time from its run steps' progress infos, then sends one estimation per
 * plate (barcode, elapsed, remaining) over SignalR. Replacing the list and recalculating share one
 * lock, so a recalculation never sees a half-replaced list. Logging and sending happen outside the
 * lock.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.DataModel;
using Flash.DataModel.Plates;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.Infrastructure.SignalRMessaging.Abstractions.Models;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.PlateProcessing.Core;

/// <summary>
/// A plate's times are the sums over its run steps (estimated and elapsed, in ms); they go to the UI on
/// <see cref="BusTopic.FlashPlatesTimeEstimationsUpdate"/>.
/// </summary>
internal sealed class PlateProgressService : IPlateProgressService
{
    private readonly ICSWLogger _logger;
    private readonly ISignalRMessageSender _sender;
    private readonly object _sync = new();
    /// <summary>
    /// Only ever replaced as a whole under _sync and never edited in place; null entries are
    /// removed when it is set.
    /// </summary>
    private List<IPlate> _plates = new();

    public PlateProgressService(ICSWLogger logger, ISignalRMessageSender sender)
    {
        _logger = logger;
        _sender = sender;
    }

    public Task UpdatePlatesInInstrument(List<IPlate> plates)
    {
        lock (_sync)
        {
            // Dropping nulls here lets the recalculation loop use every plate without checking.
            _plates = plates.Where(plate => plate != null).ToList();
        }

        // The logged count is of the list passed in, nulls included.
        return RecalculateEstimations($"Plates in instrument: {plates.Count}");
    }

    public Task RecalculateEstimations(string reason)
    {
        List<PlateTimeEstimation> estimations;
        lock (_sync)
        {
            foreach (IPlate plate in _plates)
            {
                var progressInfos = plate.RunSteps.Select(r => r.GetTaskProgressInfoInstance()).ToList();
                // Example: steps estimated at 60000 and 30000 ms with 60000 ms elapsed give a
                // total of 90000 and an elapsed time of 60000.
                plate.TotalTimeMillis = progressInfos.Sum(p => p.EstimatedTotalStepTime);
                plate.PlateElapsedTime = progressInfos.Sum(p => p.ElapsedStepTime);
            }

            // PlateRemainTime is read only after the totals above are written for the same plate.
            estimations = _plates.Select(p => new PlateTimeEstimation(p.PlateInfo.Barcode, p.PlateElapsedTime, p.PlateRemainTime)).ToList();
        }

        _logger.LogDebug($"Time estimations recalculated ({reason}): {string.Join(", ", estimations)}");
        _sender.Send(new PayloadMessage<List<PlateTimeEstimation>>(BusTopic.FlashPlatesTimeEstimationsUpdate, estimations));
        // The work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    internal sealed record PlateTimeEstimation(string Barcode, int ElapsedTimeMillis, int RemainingTimeMillis);
}
