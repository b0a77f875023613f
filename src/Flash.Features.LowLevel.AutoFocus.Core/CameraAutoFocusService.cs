/*
 * Finds the hand Z where the target is sharpest. It turns the imager to the autofocus filters,
 * then moves the hand to a series of Z values at the X and Y of the given hand position. At each Z
 * it captures and scores a frame, and it returns that position with the Z of the best score.
 * Capture does the move, capture and scoring for every Z and adds each frame to one
 * FocusFramesCollection, which owns the frames until the method returns. Both searches keep Z
 * within the hand's imaging travel limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flash.Common.Coordinate;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Microplate;
using Flash.Features.Debugging.ExecutionTimeCounters;
using Flash.Features.Debugging.ExecutionTimeCounters.Extensions;
using Flash.Features.LowLevel.AutoFocus.Abstractions;
using Flash.Features.LowLevel.AutoFocus.Core.Models;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.LowLevel.AutoFocus.Core
{
    /// <summary>
    /// Captures frames of the target through the autofocus filters at several hand heights and keeps the sharpest.
    /// An extensive search goes through the whole search range; otherwise the search starts at the best height found
    /// for the nearest target of the plate and climbs the focus score step by step, up and down.
    /// </summary>
    internal sealed class CameraAutoFocusService : ICameraAutoFocusService
    {
        private readonly IHardwareInfo _hardwareInfo;
        private readonly AutoFocusParameters _parameters;
        private readonly IFocusScoring _focusScoring;
        private readonly IAutoFocusImageSavingService _imageSavingService;
        private readonly ICSWLogger _logger;

        public CameraAutoFocusService(IHardwareInfo hardwareInfo, AutoFocusParameters parameters, IFocusScoring focusScoring,
            IAutoFocusImageSavingService imageSavingService, ICSWLogger logger)
        {
            _hardwareInfo = hardwareInfo;
            _parameters = parameters;
            _focusScoring = focusScoring;
            _imageSavingService = imageSavingService;
            _logger = logger;
        }

        public Position3D DetermineTargetOptimalZPosition(MicroplatePos target, Position3D handPosition, bool extensive,
            IDictionary<MicroplatePos, double> bestZPositions, IMicroplateReference microplateReference,
            ITimeSubCounterCreator counterCreator, CancellationToken cancellationToken)
        {
            var (lower, upper) = _hardwareInfo.HandModule.GetZAxisTravelLimitsForImaging();
            // Every captured frame is disposed when the method returns, so the frames are still
            // usable for the saving below.
            using var frames = new FocusFramesCollection();

            using (counterCreator.StartSubCounterScope("Rotate to autofocus filters"))
            {
                _hardwareInfo.ImagerModule.RotateChannelTo(_parameters.AFChannel);
            }

            // When no Z is known yet for any target, the whole range is searched, so NearestBestZ
            // is only reached with at least one entry to pick.
            if (extensive || !bestZPositions.Any())
            {
                var range = _parameters.SearchInRange;
                // The range is cut to the travel limits, and the 1e-9 lets the last step reach
                // MaxZ despite rounding: MinZ 10, MaxZ 11, StepSize 0.25 captures 10, 10.25, 10.5,
                // 10.75 and 11.
                for (double z = Math.Max(range.MinZ, lower); z <= Math.Min(range.MaxZ, upper) + 1e-9; z += range.StepSize)
                {
                    Capture(frames, handPosition, z, counterCreator, cancellationToken);
                }
            }
            else
            {
                var search = _parameters.ProgressiveSearch;
                double start = Math.Clamp(NearestBestZ(target, bestZPositions), lower, upper);
                Capture(frames, handPosition, start, counterCreator, cancellationToken);
                // The search climbs up first, then down from the same start, and each direction
                // begins by comparing against the start frame, which is Frames[0]. Example: start
                // 12, StepSize 0.05, a higher score at 12.05, lower at 12.1, lower at 11.95 gives
                // four frames and best Z 12.05.
                foreach (int direction in new[] { 1, -1 })
                {
                    double previous = frames.Frames[0].Focus;
                    for (int step = 1; step <= search.MaxSteps; step++)
                    {
                        double z = start + direction * step * search.StepSize;
                        if (z < lower || z > upper)
                            break;

                        double score = Capture(frames, handPosition, z, counterCreator, cancellationToken);
                        // The frame that stops a direction stays in the collection and still takes
                        // part in choosing the best.
                        if (score <= previous)
                            break;
                        previous = score;
                    }
                }
            }

            FocusFrame best = frames.Best;
            _logger.LogInfo($"Autofocus, target {target}: best Z={best.Z.ToPrecisionOfPositionDouble(3)} score={best.Focus} " +
                            $"({frames.Frames.Count} frames, {(extensive ? "extensive" : "progressive")} search)");
            if (_parameters.SaveToDisk)
            {
                _imageSavingService.SaveImages(target, best.Z, frames);
            }

            // Only Z changes; X and Y are the ones passed in.
            return new Position3D { X = handPosition.X, Y = handPosition.Y, Z = best.Z };
        }

        private double Capture(FocusFramesCollection frames, Position3D handPosition, double z, ITimeSubCounterCreator counterCreator,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked before each move, so a cancelled search stops between
            // captures with the hand at the last Z reached.
            cancellationToken.ThrowIfCancellationRequested();
            using var _ = counterCreator.StartSubCounterScope($"Autofocus capture at Z={z.ToPrecisionOfPositionDouble(3)}");

            _hardwareInfo.HandModule.MoveTo(new Coordinates(handPosition.X, handPosition.Y, z));
            _hardwareInfo.ImagerModule.CaptureImage(out var frame, _parameters.Gain, _parameters.ExposureTime, _parameters.RotationFlag,
                _parameters.Binning, _parameters.IlluminationPower);
            double score = _focusScoring.GetFocusScore(frame);
            frames.Add(z, frame, score);
            return score;
        }

        /// <summary>
        /// The best Z found for the target of the plate nearest to this one.
        /// </summary>
        private static double NearestBestZ(MicroplatePos target, IDictionary<MicroplatePos, double> bestZPositions) =>
            bestZPositions
                .OrderBy(p => Math.Pow(p.Key.WellRow - target.WellRow, 2) + Math.Pow(p.Key.WellCol - target.WellCol, 2))
                .First().Value;
    }
}
