/*
 * Offers step-by-step operations for manually calibrating the hand against a target: moving to any
 * position, entering the target module or its scan position, and scanning a barcode, while
 * RunAsync itself does nothing. The reported positions (initial, current, safe recovery) are
 * computed again on every property read. They come from motor-move sequences in the cache, under a
 * key built from the task's target name. Each hardware operation marks the hand, and for scanning
 * the scanner too, as booked by this command, and clears that booking in a finally block. It then
 * returns the module's ErrorCode instead of throwing on a reported error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Plates;
using Flash.Features.Business.PlateProcessing.Operator.Commands;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Module.BarcodeScanner.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Module.Hand;
using Flash.Storages.Cache.Abstractions;
using Flash.Configuration;
using Flash.Configuration.Sequence;

namespace Flash.Features.Business.HandCalibration.Core.ManualCalibration.Concrete;

/// <summary>
///     Command used to calibrate the hand manually.
/// </summary>
public class ManualHandCalibrationCommand : CommandBase<HandToCalibrationTask, ITriggerNotifier>, Flash.DataModel.Modules.ICommand
{
    /// <summary>
    /// Filled with the task's target name by GetSequenceKey; the resulting text has to match a
    /// SequenceCacheKey member name exactly.
    /// </summary>
    private const string SCAN_CACHE_KEY_FORMAT = "HandSequencesScan{0}";
    private const string RETRIEVE_CACHE_KEY_FORMAT = "HandSequencesRetrieveFrom{0}";

    private readonly IBarcodeScannerModule _barcodeScannerModule;
    private readonly IHandModule _handModule;
    private readonly ICacheService _cache;

    public ManualHandCalibrationCommand(
        IHandModule handModule,
        IBarcodeScannerModule barcodeScannerModule,
        HandToCalibrationTask calibrationTask,
        ITriggerNotifier notifier,
        ICacheService cache,
        ICSWLogger logger)
        : base(calibrationTask, notifier, logger)
    {
        _barcodeScannerModule = barcodeScannerModule;
        _handModule = handModule;
        _cache = cache;
    }

    /// <summary>
    ///     Gets the initial hand position for the calibration.
    /// </summary>
    public FloatPosition InitialHandPosition => GetInitialPosition();

    /// <summary>
    ///     Gets the currently used calibration position.
    /// </summary>
    public FloatPosition CurrentCalibrationPosition => GetCurrentCalibrationPosition();

    /// <summary>
    ///     Gets the coordinates to which the hand can safely recover.
    /// </summary>
    public FloatPosition SafeHandRecoveryCoordinates => GetSafeHandRecoveryCoordinates();

    /// <inheritdoc />
    public Task RunAsync()
    {
        // Nothing to do.
        return Task.CompletedTask;
    }

    /// <summary>
    ///     Moves the hand to the given position.
    /// </summary>
    public Task<ServiceResponseCode> MoveToPosition(FloatPosition destinationPosition,
        HandMovementSettings handMovementSettings)
    {
        _handModule.BookedBy = this;
        _logger.LogInfo($"Manual hand calibration: Moving" +
                        $" to position: {destinationPosition}.");
        try
        {
            // An exception from MoveTo reaches the caller after the booking has been cleared. A
            // normal return is judged only by the ErrorCode read afterwards.
            _handModule.MoveTo(
                new Coordinates(destinationPosition.X, destinationPosition.Y, destinationPosition.Z),
                handMovementSettings);
        }
        finally
        {
            _handModule.BookedBy = null;
        }

        _logger.LogInfo($"Manual hand calibration: Moving" +
                        $" to position: {destinationPosition} finished with code {_handModule.ErrorCode}.");
        return Task.FromResult(_handModule.ErrorCode);
    }

    /// <summary>
    ///     Moves the hand into the target.
    /// </summary>
    public Task<ServiceResponseCode> EnterToTarget(PlatePosition positionTo)
    {
        _handModule.BookedBy = this;
        try
        {
            // In scanner calibration mode the target must be a PlatePositionAtDrawer; any other
            // position type throws InvalidCastException here, and the finally still releases the
            // booking.
            if (CommandTask.IsBarcodeScannerCalibration)
            {
                _handModule.MoveToScan((PlatePositionAtDrawer) positionTo);
            }
            else
            {
                _handModule.EnterToModule(positionTo);
            }
        }
        finally
        {
            _handModule.BookedBy = null;
        }


        return Task.FromResult(_handModule.ErrorCode);
    }

    /// <summary>
    ///     Scans a barcode.
    /// </summary>
    public Task<(ServiceResponseCode, string)> ScanBarcode()
    {
        _handModule.BookedBy = this;
        _barcodeScannerModule.BookedBy = this;
        string barcode;
        try
        {
            // If Scan throws, the exception propagates and no barcode is returned.
            _barcodeScannerModule.Scan(out barcode);
        }
        finally
        {
            _handModule.BookedBy = null;
            _barcodeScannerModule.BookedBy = null;
        }

        // The result code is the scanner's ErrorCode, not the hand's, paired with whatever barcode
        // Scan produced.
        return Task.FromResult((_barcodeScannerModule.ErrorCode, barcode));
    }

    /// <summary>
    ///     It retrieves current hand calibration position from cache.
    /// </summary>
    /// <returns>
    ///     Current calibration coordinates.
    /// </returns>
    private FloatPosition GetCurrentCalibrationPosition()
    {
        // Builds the position from the pickup-plate moves for all three axes of the retrieve
        // sequence. First throws if any one of those axis moves is absent.
        var retrieveMoves = GetMotorMovesFromSequence(RETRIEVE_CACHE_KEY_FORMAT);

        var position =
            new FloatPosition(
                retrieveMoves.First(s => s.Name.Contains(SequenceNamesConstants.AxisPickupPlatePositionName(Axis.X)))
                    .Position,
                retrieveMoves.First(s => s.Name.Contains(SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Y)))
                    .Position,
                retrieveMoves.First(s => s.Name.Contains(SequenceNamesConstants.AxisPickupPlatePositionName(Axis.Z)))
                    .Position);

        _logger.LogInfo($"Manual hand calibration: - currently used position {position}");
        return position;
    }

    /// <summary>
    ///     It takes the actual hand position and replaces its Z axis with the initial Z position from cache.
    /// </summary>
    /// <returns>
    ///     The hand recovery safe coordinates.
    /// </returns>
    private FloatPosition GetSafeHandRecoveryCoordinates()
    {
        var retrieveMoves = GetMotorMovesFromSequence(RETRIEVE_CACHE_KEY_FORMAT);

        // Keeps the live X and Y of the hand and replaces only Z with the initial Z of the
        // retrieve sequence.
        FloatPosition position = new(_handModule.Position)
        {
            Z = Convert.ToSingle(retrieveMoves
                .First(s => s.Name.Contains(SequenceNamesConstants.AxisInitialPositionName(Axis.Z))).Position)
        };

        return position;
    }

    private FloatPosition GetInitialPosition()
    {
        FloatPosition position; ;

        if (CommandTask.IsBarcodeScannerCalibration)
        {
            var scanMotorMoves = GetMotorMovesFromSequence(SCAN_CACHE_KEY_FORMAT);

            // The scan branch matches moves by a bare axis letter plus a keyword. A missing move
            // falls back to 0 through FirstOrDefault, whereas the retrieve branch throws.
            var zMove = scanMotorMoves.FirstOrDefault(s =>
                IsSequenceNameContainsKeyWords(s.Name, "Z", SequenceNamesConstants.SafePosition));
            var yMove = scanMotorMoves.FirstOrDefault(s =>
                IsSequenceNameContainsKeyWords(s.Name, "Y", SequenceNamesConstants.SafePosition));
            var xMove = scanMotorMoves.FirstOrDefault(s =>
                IsSequenceNameContainsKeyWords(s.Name, "X", SequenceNamesConstants.ScanPosition));

            position = new FloatPosition(xMove?.Position ?? 0, yMove?.Position ?? 0, zMove?.Position ?? 0);
        }
        else
        {
            var retrieveMoves = GetMotorMovesFromSequence(RETRIEVE_CACHE_KEY_FORMAT);

            // Mixes the pickup X with the initial Y and Z of the retrieve sequence, unlike
            // GetCurrentCalibrationPosition, which uses pickup values for every axis.
            position =
                new FloatPosition(
                    retrieveMoves
                        .First(s => s.Name.Contains(SequenceNamesConstants.AxisPickupPlatePositionName(Axis.X)))
                        .Position,
                    retrieveMoves.First(s => s.Name.Contains(SequenceNamesConstants.AxisInitialPositionName(Axis.Y)))
                        .Position,
                    retrieveMoves.First(s => s.Name.Contains(SequenceNamesConstants.AxisInitialPositionName(Axis.Z)))
                        .Position);
        }

        _logger.LogInfo($"Manual hand calibration: - initial position: {position}");
        return position;
    }

    private bool IsSequenceNameContainsKeyWords(string name, params string[] keyWords)
    {
        // Plain substring tests that all have to hold, so the keyword "X" matches any name
        // containing an uppercase X anywhere.
        return keyWords.All(name.Contains);
    }

    private IEnumerable<SequenceMotorMove> GetMotorMovesFromSequence(string keyFormat)
    {
        var key = GetSequenceKey(keyFormat);

        // Only SequenceMotorMove steps are kept; other step types in the cached sequence are
        // ignored.
        return _cache.GetSequenceCacheItem<ModuleSequence>(key)
            .Sequences.OfType<SequenceMotorMove>();
    }

    private SequenceCacheKey GetSequenceKey(string keyFormat)
    {
        // For a target name "A" and the retrieve format this yields "HandSequencesRetrieveFromA".
        // TryParse here is case-sensitive, so the casing has to agree with the enum member.
        var cacheKey = string.Format(keyFormat, CommandTask.TargetName);
        if (!Enum.TryParse<SequenceCacheKey>(cacheKey, out var sequenceCacheKey))
        {
            // A key that does not parse surfaces as a ServiceResponseException carrying
            // CannotRetrieveReportFromCache.
            throw new ServiceResponseException($"Cannot retrieve sequences from cache.",
                ServiceResponseCode.CannotRetrieveReportFromCache);
        }


        return sequenceCacheKey;
    }
}
