/*
 * Decides whether a drawer may be ejected, retracted or homed and, when it may, starts a
 * DrawerCommand for it and waits for that command on the thread pool. Each public entry point
 * looks the drawer up in the hardware info and refuses faulty or already booked drawers. On a
 * refusal it returns an already completed task carrying a status code. Eject has two more checks:
 * no other drawer may be ejecting or ejected, and a drawer whose tracked plates all sit on other
 * modules stays closed. Accepted requests return a task whose result holds the command's error
 * code and the expected final drawer state. The handler takes no lock of its own.
 */
using Flash.DataModel.Exceptions;
using Flash.DataModel.Modules.Helpers;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Other.DrawerCommand;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Notifiers;
using Flash.Features.Business.PlateProcessing.Operator.Operator.State;

using Flash.Module.Drawer;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Module.Common;
using Talbetra.Flash.Common.Logger;
namespace Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;

internal sealed class DrawerCommandHandler
{
    private readonly ICommandsContainer _commandsContainer;
    private readonly ICommandNotifier _commandNotifier;
    private readonly IBarcodesTracker _barcodesTracker;
    private readonly IHardwareInfo _hardwareInfo;
    private readonly ICSWLogger _logger;

    public DrawerCommandHandler(
        ICommandsContainer commandsContainer,
        ICommandNotifier commandNotifier,
        IBarcodesTracker barcodesTracker,
        IHardwareInfo hardwareInfo,
        ICSWLogger logger)
    {
        _commandsContainer = commandsContainer;
        _commandNotifier = commandNotifier;
        _barcodesTracker = barcodesTracker;
        _hardwareInfo = hardwareInfo;
        _logger = logger;
    }

    /// <summary>
    /// Based on the current state of the drawer, starts either an eject or a retract operation.
    /// </summary>
    public Task<EjectRetractCompletedResponse> EjectOrRetractDrawer(int drawerID, out DrawerModuleState? currentState)
    {
        // Stays null on every rejected or unrecognised request, which is how the caller knows no
        // move was started.
        currentState = null;
        var drawer = _hardwareInfo.DrawerModules.First(d => d.ID == drawerID);
        string moduleName = drawer.Name;
        // Used only in the log message below; any state other than the two idle ones yields the
        // problem text instead of an action name.
        string action = drawer.CurrentState switch
        {
            DrawerModuleState.IdleEjected => "Retract",
            DrawerModuleState.IdleRetracted => "Eject",
            _ => $"...problem, drawer in state {drawer.CurrentState}"
        };

        _logger.LogInfo($"Preparing to {action} drawer with Id: {drawerID}, Name: {moduleName}");

        if (drawer.CurrentState is DrawerModuleState.Faulty)
        {
            _logger.LogInfo($"EjectOrRetractDrawer, selected module is faulty, request ignored.");
            return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.ModuleStateInvalid));
        }

        // A DrawerCommand booking means a drawer command started by this handler is still in
        // progress and is reported as busy; a booking by any other type is reported as a booking
        // rejection.
        if (drawer.BookedBy is DrawerCommand)
        {
            _logger.LogInfo("Still busy performing previous task, request ignored.");
            return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.ModuleBusy));
        }
        else if (drawer.BookedBy != null)
        {
            _logger.LogInfo($"Request rejected drawer booked by {drawer.BookedBy.GetType()}.");
            return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.BookReject));
        }

        // IdleEjected and OpenedWithCarrier both lead to a retract, and IdleRetracted leads to an
        // eject; the out state is OpenedNoCarrier for a retract and ClosedNoCarrier for an eject.
        switch (drawer.CurrentState)
        {
            case DrawerModuleState.IdleEjected:
            case DrawerModuleState.OpenedWithCarrier:
                currentState = DrawerModuleState.OpenedNoCarrier;
                return RetractDrawer(drawerID, moduleName); // Retract the drawer if it is open
            case DrawerModuleState.IdleRetracted:
                currentState = DrawerModuleState.ClosedNoCarrier;
                return EjectDrawer(drawerID, moduleName); // Eject the drawer if the state is ClosedNoCarrier
            default:
                _logger.LogWarn($"[DrawerCommandHandler], unknown device state {drawer.CurrentState}. EjectRetract request ignored.");
                // Any other state is logged and answered with Ok without starting a command, and
                // currentState stays null.
                return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.Ok));
        };
    }

    /// <summary>
    /// Applies the same faulty and booking checks as EjectOrRetractDrawer, then starts a home
    /// command; the returned task reports the command's error code with ClosedNoCarrier as the
    /// final state, because the task type is not Eject.
    /// </summary>
    public Task<HomeCompletedResponse> HomeDrawer(int drawerID)
    {
        var drawer = _hardwareInfo.DrawerModules.First(d => d.ID == drawerID);
        string drawerName = drawer.Name;
        _logger.LogInfo($"Preparing to {DrawerTaskType.Home} drawer with Id: {drawer.ID}, Name: {drawer.Name}");

        if (drawer.CurrentState is DrawerModuleState.Faulty)
        {
            return Task.FromResult(new HomeCompletedResponse(drawerName, ServiceResponseCode.ModuleStateInvalid));
        }

        if (drawer.BookedBy is DrawerCommand)
        {
            return Task.FromResult(new HomeCompletedResponse(drawerName, ServiceResponseCode.ModuleBusy));
        }
        else if (drawer.BookedBy != null)
        {
            return Task.FromResult(new HomeCompletedResponse(drawerName, ServiceResponseCode.BookReject, null));
        }

        var type = DrawerTaskType.Home;
        var drawerTask = new DrawerTask(type, drawerID);
        // RunHomeAsync is called before Task.Run, so the home command is already running when this
        // method returns.
        var command = new DrawerCommand(drawerTask, _hardwareInfo.DrawerModules[drawerID], _commandNotifier, _logger).RunHomeAsync();
        return Task.Run(() =>
        {
            command.Wait();
            return new HomeCompletedResponse(drawerName, drawerTask.ErrorCode, GetDrawerModuleFinalStateFromDrawerTaskType(type));
        });
    }

    /// <summary>
    /// Applies the eject-only checks and, if they pass, books the drawer with a new DrawerCommand
    /// before returning, so a request arriving meanwhile is answered as busy.
    /// </summary>
    private Task<EjectRetractCompletedResponse> EjectDrawer(int drawerID, string moduleName)
    {
        // Log the start of the ejection process
        _logger.LogDebug($"Evaluating request to eject for {moduleName}.");

        // Check if any drawer is already in the process of being ejected
        bool isBeingEjected =
             _hardwareInfo.DrawerModules
            .Any(x => x.BookedBy is DrawerCommand cmd && cmd.CurrentTask.Type == DrawerTaskType.Eject);

        // Check if another drawer is already in the ejected state
        bool isAnotherDrawerEjected = _hardwareInfo.DrawerModules.Any(x => x.ID != drawerID && x.CurrentState == DrawerModuleState.IdleEjected);

        // If either condition is met, reject the eject request
        if (isBeingEjected || isAnotherDrawerEjected)
        {
            _logger.LogWarn($"Request to eject {moduleName} rejected. Another drawer is being/already in ejected state.");
            return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.AnotherDrawerIsOpened, DrawerModuleState.OpenedNoCarrier));
        }

        // Becomes false as soon as one slot shows a reason to eject; it stays true only if no slot
        // does.
        bool nothingInside = true;
        int slot = 0;

        // Retrieve the drawer from the hardware configuration
        var drawer = _hardwareInfo.DrawerModules[drawerID];

        // Always check plates before eject, if all plates which belong to this drawer is on another module (e.g. hand/prime/thermo), reject request.
        _logger.LogDebug("Check plates before eject, if all plates which belong to this drawer is on another module (e.g. hand/prime/thermo), reject request.");

        // The loop stops at the first slot that has a plate sensed, whose sensor query failed, or
        // that has no tracked barcode. Example: with SlotCount 3, if slot 0 is empty but has a
        // barcode and slot 1 senses a plate, the loop ends after slot 1 with nothingInside false.
        // With SlotCount 0 the body still runs once, for slot 0.
        do
        {
            bool isPlateExist = drawer.IsPlateExist(slot, out ServiceResponseCode response);
            if (response != ServiceResponseCode.Ok)  //this can be left anyway, we don't consider this a fatal error at the moment
            {
                // A failed sensor read counts as a plate being present, so it can never cause the
                // all-plates-elsewhere rejection.
                isPlateExist = true;
            }

            if (isPlateExist || string.IsNullOrEmpty(_barcodesTracker.GetPlateBarcodeAt(drawerID, slot)))
            {
                nothingInside = false;
                _logger.LogDebug($"Slot {slot} has valid condition.");
            }
            slot++;
        } while (nothingInside && slot < drawer.SlotCount);

        // If every slot misses its plate, check other modules for plates
        if (nothingInside)
        {
            // Check if any module in the hardware configuration has a plate
            if (_hardwareInfo.PrimerRollerModule.HasPlate() || _hardwareInfo.HandModule.HasPlate() || _hardwareInfo.ThermoCyclerModules.Any(t => t.HasPlate()))
            {
                _logger.LogWarn($"Request to eject {moduleName} rejected. All plates which belong to this drawer is on another module.");
                return Task.FromResult(new EjectRetractCompletedResponse(moduleName, drawerID, ServiceResponseCode.AllPlatesAreOnOtherModules, DrawerModuleState.OpenedNoCarrier));
            }
        }

        // Proceed with the ejection process
        var interruptingImaging = _commandsContainer.InterruptAnyOngoingImagingCommand();

        // Create a new drawer task to eject the drawer
        var type = DrawerTaskType.Eject;
        var drawerTask = new DrawerTask(type, drawerID);
        var command = new DrawerCommand(drawerTask, _hardwareInfo.DrawerModules[drawerID], _commandNotifier, _logger);
        // The booking is set synchronously, before the task is handed back, which is what the
        // BookedBy checks on later requests rely on.
        drawer.BookedBy = command;

        // Run the ejection process asynchronously
        return Task.Run(() =>
        {
            // The eject command starts only after the imaging interruption task has completed.
            interruptingImaging.Wait();
            command.RunAsync().Wait();

            // Return the result of the ejection process
            return new EjectRetractCompletedResponse(moduleName, drawerID, drawerTask.ErrorCode, DrawerModuleState.OpenedNoCarrier);
        });
    }

    // Helper method to get the drawer module final state from the drawer task type
    private static DrawerModuleState GetDrawerModuleFinalStateFromDrawerTaskType(DrawerTaskType taskType)
    {
        // Every type other than Eject, including Retract and Home, maps to ClosedNoCarrier.
        return taskType == DrawerTaskType.Eject ? DrawerModuleState.OpenedNoCarrier : DrawerModuleState.ClosedNoCarrier;
    }

    /// <summary>
    /// Unlike EjectDrawer, this starts the command immediately without setting BookedBy or
    /// interrupting imaging; the returned task blocks a pool thread until the command ends, then
    /// reports its error code.
    /// </summary>
    private Task<EjectRetractCompletedResponse> PerformDrawerCommandAsync(int drawerId, DrawerTaskType type, string moduleName)
    {
        var drawerTask = new DrawerTask(type, drawerId);
        var command = new DrawerCommand(drawerTask, _hardwareInfo.DrawerModules[drawerId], _commandNotifier, _logger).RunAsync();

        return Task.Run(() =>
        {
            _logger.LogInfo("Start waiting for DrawerCommand");
            command.Wait();
            _logger.LogInfo("End waiting for DrawerCommand");

            return new EjectRetractCompletedResponse(moduleName, drawerId, drawerTask.ErrorCode, GetDrawerModuleFinalStateFromDrawerTaskType(type));
        });
    }

    private Task<EjectRetractCompletedResponse> RetractDrawer(int drawerID, string moduleName)
    {
        return PerformDrawerCommandAsync(drawerID, DrawerTaskType.Retract, moduleName);
    }
}
