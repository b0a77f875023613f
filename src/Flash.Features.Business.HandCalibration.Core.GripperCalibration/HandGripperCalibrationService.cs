/*
 * Drives gripper calibration of the hand module. It prepares the hand by homing it through the
 * common operations service and optionally cycling the gripper, then runs a calibration grip at a
 * candidate activated position through a HandGripperCalibrationCommand, and finally stores a
 * chosen position in the hand settings and persists them through the config saver. Grip and save
 * first check the value against the min/max bounds of the X axis gripper setting. Failures are
 * turned into ServiceResponseCode values rather than left to escape.
 */
using System;
using System.Threading.Tasks;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Configuration;
using Flash.Features.Business.HandCalibration.Abstractions;
using Flash.Features.Business.HandCalibration.Abstractions.GripperCalibration;
using Flash.Features.Business.HandCalibration.Core.GripperCalibration.Concrete;
using Talbetra.Flash.Common.Logger;
using Flash.Module.Hand;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;

namespace Flash.Features.Business.HandCalibration.Core.GripperCalibration;

/// <inheritdoc cref="IHandGripperCalibrationService" />
public class HandGripperCalibrationService : IHandGripperCalibrationService
{
    private readonly ICSWLogger _logger;
    private readonly IHandModule _handModule;

    private readonly IConfigFileSaver _configFileSaver;
    private readonly IHandCalibrationCommonOperationsService _handCalibrationCommonOperations;

    /// <summary>
    /// Read from the cache once in the constructor and kept for the service's lifetime; validation,
    /// grip attempts and saving all use this same object, and SaveActivatedPosition writes into it
    /// before persisting it.
    /// </summary>
    private readonly HandModuleSettings _handModuleSettings;

    public HandGripperCalibrationService(IHardwareInfo hardwareInfo, IConfigFileSaver configFileSaver,
        ICacheService cacheService, ICSWLogger logger,
        IHandCalibrationCommonOperationsService handCalibrationCommonOperations)
    {
        _handModule = hardwareInfo.HandModule;
        _configFileSaver = configFileSaver;
        _handModuleSettings = cacheService.GetHandModuleSettings();
        _logger = logger;
        _handCalibrationCommonOperations = handCalibrationCommonOperations;
    }

    /// <inheritdoc />
    ServiceResponseCode IHandGripperCalibrationService.PrepareHandToCalibration(bool doUngrip)
    {
        // Blocks on the async homing through Result. The gripper cycle runs only when homing
        // returned Ok and the caller asked for it; otherwise the homing code is returned
        // unchanged.
        var result = _handCalibrationCommonOperations.HomeHandAsync().Result;
        if (result == ServiceResponseCode.Ok && doUngrip)
        {
            try
            {
                // The ungrip/grip cycle is skipped while the hand holds a plate, so the plate is
                // not released; the Ok homing result is then returned as is.
                if (!_handModule.HasPlate())
                {
                    _handModule.UnGrip();
                    _handModule.Grip(); // Needed to reset internal pressure state.
                }
            }
            catch (Exception e)
            {
                _logger.LogException(
                    $"Gripper calibration: Cannot ungrip/grip hand properly before calibration",
                    e);
                // A failed cycle is reported as GripperCalibrationFailed even though homing itself
                // succeeded.
                return ServiceResponseCode.GripperCalibrationFailed;
            }
        }

        return result;
    }

    public async Task<ServiceResponseCode> GripAsync(double activatedPosition)
    {
        try
        {
            // An out-of-range value throws before anything is logged or moved. It lands in the
            // first catch, so no fault is set on the module.
            Validate(activatedPosition);
            _logger.LogInfo(
                $"Gripper calibration: Starting grip with parameters: [activatedPosition: {activatedPosition:##.#}]");

            // The attempt count comes from IterationToError of the X axis validated move setting
            // and is passed to the task as a byte.
            var task = new HandGripperCalibrationTask(activatedPosition,
                _handModuleSettings.GripperSetting.AxisSetting[Talbetra.Flash.Driver.Arm.ArmAxes.X]
                    .ValidatedMoveSetting.IterationToError);

            var command = new HandGripperCalibrationCommand(_handModule, task, notifier: null, _logger);
            await command.RunAsync();

            _logger.LogInfo(
                $"Gripper calibration: Finished grip with parameters: [activatedPosition: {activatedPosition:##.#}]");

            return ServiceResponseCode.Ok;
        }
        catch (ArgumentOutOfRangeException e)
        {
            var error = ServiceResponseCode.ArgumentOutOfRangeException;
            _logger.LogException(
                $"Gripper calibration: During grip with parameters: [activatedPosition: {activatedPosition:##.#}] exception occur ({error})",
                e);
            return error;
        }
        catch (Exception e)
        {
            var error = ServiceResponseCode.GripperCalibrationFailed;
            _logger.LogException(
                $"Gripper calibration: During grip with parameters: [activatedPosition: {activatedPosition:##.#}] exception occur ({error})",
                e);
            // Unlike the out-of-range case, any other failure also puts the hand module into fault
            // with GripperCalibrationFailed.
            _handModule.SetFault(error);
            return error;
        }
    }

    /// <inheritdoc />
    ServiceResponseCode IHandGripperCalibrationService.SaveActivatedPosition(double activatedPosition,
        out string fileName,
        out string fileContent)
    {
        // Out parameters must be assigned on every path; null in both tells the caller nothing was
        // saved.
        fileName = null;
        fileContent = null;

        try
        {
            Validate(activatedPosition);
            // Stored rounded to one decimal, for example 23.84 becomes 23.8. Because this
            // assignment happens before SavePartial, the in-memory setting keeps the new value
            // even if saving then throws.
            _handModuleSettings.GripperSetting.AxisSetting[Talbetra.Flash.Driver.Arm.ArmAxes.X]
                    .ValidatedMoveSetting
                    .ActivatedPosition =
                Math.Round(activatedPosition, 1);
            (fileName, fileContent) = _configFileSaver.SavePartial(_handModuleSettings,
                ConfigCacheKey.Hand);

            return ServiceResponseCode.Ok;
        }
        catch (Exception e)
        {
            // A single catch covers both validation and saving, so an out-of-range value is also
            // reported as HandConfigFileSaveException.
            var error = ServiceResponseCode.HandConfigFileSaveException;
            _logger.LogException(
                $"Gripper calibration: Something went wrong during save Hand.var.json config ({error})",
                e);

            return error;
        }
    }

    /// <inheritdoc />
    string IHandGripperCalibrationService.GetHandModuleName()
    {
        return _handModule.Name;
    }

    private void Validate(double activatedPosition)
    {
        var min = _handModuleSettings.GripperSetting.AxisSetting[Talbetra.Flash.Driver.Arm.ArmAxes.X]
            .ValidatedMoveSetting
            .MinActivatedPosition;
        var max = _handModuleSettings.GripperSetting.AxisSetting[Talbetra.Flash.Driver.Arm.ArmAxes.X]
            .ValidatedMoveSetting
            .MaxActivatedPosition;

        // Both bounds are inclusive: with min 20 and max 30, the values 20 and 30 pass while 30.1
        // throws. NaN compares as less than any number, so it is rejected as well.
        if (activatedPosition.CompareTo(min) is -1 || activatedPosition.CompareTo(max) is 1)
        {
            throw new ArgumentOutOfRangeException(nameof(activatedPosition),
                $"activatedPosition {activatedPosition:##.#} cannot be outside range <{min:##.#}, {max:##.#}>");
        }
    }
}
