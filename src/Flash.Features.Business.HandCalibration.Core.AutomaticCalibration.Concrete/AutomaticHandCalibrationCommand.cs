using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.Instrument;
using Flash.Common.ServiceResponse;
using Flash.Configuration.Sequence;
using Flash.DataModel.EventArguments;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.HandCalibration.Abstractions.AutomaticCalibration;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.Maintenance.Common;
using Flash.Module.Hand;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.HandCalibration.Core.AutomaticCalibration.Concrete;

/// <summary>
///     The automatic teach of the hand to a target: from the search start of each calibrated axis (the teaching
///     settings' initial position and search start offset) the hand retrieves the calibration plate from the target
///     (<see cref="IHandModule.RetrieveWithAutoCalibrationAxis" />) and puts it back; the positions it
///     gripped at, with the teaching offsets, give the target's pickup position, from which the target's hand sequences
///     are made.
/// </summary>
public class AutomaticHandCalibrationCommand : ICommand
{
    // the order of the axes and how the hand searches along each
    private static readonly (GripperCalibrationAxis Calibrated, Axis Axis, bool Raise, string Direction)[] Steps =
    {
        (GripperCalibrationAxis.Z, Axis.Z, false, "Down"),
        (GripperCalibrationAxis.Y, Axis.Y, true, "Forward"),
        (GripperCalibrationAxis.X1, Axis.X, true, "Right"),
        (GripperCalibrationAxis.X2, Axis.X, false, "Left"),
    };

    private readonly IHandModule _handModule;
    private readonly IGripperCalibrationProgressNotifier _notifier;
    private readonly IList<SequenceTemplate> _sequenceTemplates;
    private readonly HandTeachingSettings _teachingSettings;
    private readonly HandTeachingOffset _teachingOffset;
    private readonly PlateReferenceData _plateReference;
    private readonly InstrumentType _instrumentType;
    private readonly ICSWLogger _logger;
    private AutomaticHandCalibrationResult _result;
    private bool _aborted;

    public AutomaticHandCalibrationCommand(IHandModule handModule, HandToCalibrationTask task,
        IGripperCalibrationProgressNotifier notifier, IList<SequenceTemplate> sequenceTemplates,
        HandTeachingSettings teachingSettings, HandTeachingOffset teachingOffset, PlateReferenceData plateReference,
        InstrumentType instrumentType, ICSWLogger logger)
    {
        _handModule = handModule;
        CurrentTask = task;
        _notifier = notifier;
        _sequenceTemplates = sequenceTemplates;
        _teachingSettings = teachingSettings;
        _teachingOffset = teachingOffset;
        _plateReference = plateReference;
        _instrumentType = instrumentType;
        _logger = logger;
    }

    public HandToCalibrationTask CurrentTask { get; }

    /// <summary>
    ///     The axis being calibrated (the last one once finished).
    /// </summary>
    public GripperCalibrationAxis CalibratedAxis { get; private set; }

    public Task RunAsync()
    {
        CurrentTask.State = TaskState.Running;
        return Task.Run(Run);
    }

    public void Abort()
    {
        _logger.LogInfo($"{AutomaticHandCalibration.AHComponent} Abort requested, target {CurrentTask.TargetName}.");
        _aborted = true;
    }

    /// <summary>
    ///     The result, with the sequences once the calibration has finished well; null while it runs.
    /// </summary>
    public AutomaticHandCalibrationResult GetResult() => _result;

    private void Run()
    {
        var target = CurrentTask.TargetCalibration;
        _logger.LogInfo($"{AutomaticHandCalibration.AHComponent} Started [target={CurrentTask.TargetName}, instrument={_instrumentType}, " +
                        $"step={_teachingSettings.AutoCalibrationPositionDifference}, plate width={_plateReference?.Width}].");
        var found = new Dictionary<GripperCalibrationAxis, double>();
        _handModule.BookedBy = this;
        try
        {
            foreach (var step in Steps)
            {
                CalibratedAxis = step.Calibrated;
                Notify(GripperCalibrationStatus.Start);
                _handModule.MoveTo(SearchStart(step.Calibrated, step.Axis), new HandMovementSettings { SequentialAxisMove = true });
                var result = _handModule.RetrieveWithAutoCalibrationAxis(step.Axis, target, step.Raise, step.Direction, ref _aborted);
                if (result.Code != ServiceResponseCode.None)
                {
                    throw new ServiceResponseException($"Calibration of axis {step.Calibrated} failed.", result.Code);
                }

                found[step.Calibrated] = result.FinalCoordinates[step.Axis];
                _handModule.Store(target);
                Notify(GripperCalibrationStatus.Completed);
            }

            var teachingResult = new Coordinates(
                (found[GripperCalibrationAxis.X1] + _teachingOffset.X1 + found[GripperCalibrationAxis.X2] + _teachingOffset.X2) / 2,
                found[GripperCalibrationAxis.Y] + _teachingOffset.Y,
                found[GripperCalibrationAxis.Z] + _teachingOffset.Z);
            _logger.LogInfo($"{AutomaticHandCalibration.AHComponent} Finished [target={CurrentTask.TargetName}, position={teachingResult}].");

            _result = new AutomaticHandCalibrationResult(teachingResult, MechanicalResultSequenceGenerator.GenerateSequences(
                _sequenceTemplates, _handModule.Name, CurrentTask.TargetName, teachingResult));
            CurrentTask.State = TaskState.Done;
        }
        catch (Exception e)
        {
            _logger.LogException($"{AutomaticHandCalibration.AHComponent} Failed [target={CurrentTask.TargetName}, axis={CalibratedAxis}].", e);
            CurrentTask.ErrorCode = _aborted ? ServiceResponseCode.ModuleAborted
                : e is ServiceResponseException sre ? sre.ResponseCode : ServiceResponseCode.Failed;
            CurrentTask.State = TaskState.Error;
            _result = new AutomaticHandCalibrationResult(null, null);
            Notify(GripperCalibrationStatus.Error);
        }
        finally
        {
            _handModule.BookedBy = null;
        }
    }

    /// <summary>
    ///     Where the search along an axis starts: the target's initial position of the teaching settings, moved along
    ///     the axis by the search start offset of the calibrated axis.
    /// </summary>
    private Coordinates SearchStart(GripperCalibrationAxis calibrated, Axis axis)
    {
        var offset = _teachingSettings.SearchStartPositionOffset;
        var start = _teachingSettings.InitialPosition;
        start[axis] += calibrated switch
        {
            GripperCalibrationAxis.X1 => offset.X1,
            GripperCalibrationAxis.X2 => offset.X2,
            GripperCalibrationAxis.Y => offset.Y,
            _ => offset.Z
        };
        return start;
    }

    private void Notify(GripperCalibrationStatus status)
    {
        var args = CurrentTask.TargetCalibration is PlatePositionAtDrawer atDrawer
            ? new GripperAxisCalibrationAtDrawerArgs(atDrawer.Module.Name, atDrawer.DrawerSlot)
            : new GripperAxisCalibrationArgs(CurrentTask.TargetCalibration.Module.Name);
        args.SetAxisAndStatus(CalibratedAxis, status);
        _notifier?.NotifyGripperCalibrationAxis(args);
    }
}

/// <summary>
///     The position an automatic hand calibration found and the hand sequences made from it (null when it failed).
/// </summary>
public class AutomaticHandCalibrationResult
{
    public AutomaticHandCalibrationResult(Coordinates position, IDictionary<SequenceCacheKey, ModuleSequence> sequences)
    {
        Position = position;
        Sequences = sequences;
    }

    public Coordinates Position { get; }

    public IDictionary<SequenceCacheKey, ModuleSequence> Sequences { get; }
}
