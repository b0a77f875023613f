/*
 * Brings the plate-handling hand module up at startup, and moves plates left in the hand or in
 * other plate-holding modules back into drawer slots. Initialization reads the hand's latching
 * error from the cache service, before and again after Initialize. A set latching error faults the
 * module and stops initialization before any homing. Recovery clears the hand first and then
 * visits each module that can hold a plate. Both paths take destinations from one lazily built
 * list of free drawer slots, which persists between calls and shrinks as slots are used. After
 * each move, modules with a temporary error are set to fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flash.Common.Configuration.InstrumentSettings;
using Flash.Common.Instrument;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Operator.Commands.Concrete.Normal.MovePlateCommand;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Module.BarcodeScanner.Abstractions;
using Flash.Module.Common;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Module.Thermocycler;
using Flash.Module.ThermoCycler;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.PlateStore.Abstractions;
using Talbetra.Flash.Common.Logger;
using Flash.Common.Services.HardwareInfo.Abstractions;
// ReSharper disable RemoveRedundantBraces

namespace Flash.Features.LowLevel.ApplicationLifecycle.Core
{
  public class HandInitializer : IHandInitializer, IPlateReturn
  {
    private readonly IAvailableSlotHelper _availableSlotHelper;
    private readonly IMessageBus _messageBus;
    private readonly IBarcodesTracker _barcodesTracker;
    private readonly IBarcodeScannerModule _barcodeScannerModule;
    private readonly ICacheService _cacheService;
    private readonly ICSWLogger _logger;
    private readonly IList<IDrawerModule> _drawerModules;
    private readonly InstrumentSettingsJson _instrumentSettings;
    private readonly ITCModule[] _thermoCyclerModules;
    private readonly IModule[] _modulesWithPlate;
    private readonly IHardwareInfo _hardwareInfo;
    /// <summary>
    /// Stays null until a recovery path first needs a destination. After that it is reused, and an
    /// entry is removed as its slot is used up, so later calls never reuse a slot.
    /// </summary>
    private IList<PlatePositionAtDrawer> _availableSlots;

    public HandInitializer(IHardwareInfo hardwareInfo, ICacheService cacheService, ICSWLogger logger, IAvailableSlotHelper availableSlotHelper, IMessageBus messageBus, IBarcodesTracker barcodesTracker)
    {
      _cacheService = cacheService;
      Module = hardwareInfo.HandModule;
      _drawerModules = hardwareInfo.DrawerModules.ToList();
      _thermoCyclerModules = hardwareInfo.ThermoCyclerModules;
      _barcodeScannerModule = hardwareInfo.BarcodeScannerModule;
      _logger = logger;
      _availableSlotHelper = availableSlotHelper;
      _messageBus = messageBus;
      _barcodesTracker = barcodesTracker;
      _instrumentSettings = hardwareInfo.InstrumentSettings;
      _modulesWithPlate = hardwareInfo.ModulesWithPlate.ToArray();
      _availableSlots = null;
      _hardwareInfo = hardwareInfo;
    }

    public IHandModule Module { get; }

    //
    // normal application initialization
    //
    public void PerformInitialization()
    {
      var handModuleSettings = _cacheService.GetHandModuleSettings();

      // This first read is only logged; the check below uses the value read after Initialize.
      var latchingError = (ServiceResponseCode)handModuleSettings.LatchingError;
      _logger.LogInfo($"Start initializing ... {Module.Name}, State before initialization - LatchingError: {latchingError}, IsFaulted: {Module.IsFaulted}, CurrentState: {Module.CurrentState}.");
      Module.Initialize();
      // Settings are read again so that the check sees the latching error as it stands after
      // Initialize.
      handModuleSettings = _cacheService.GetHandModuleSettings();
      latchingError = (ServiceResponseCode)handModuleSettings.LatchingError;
      if (latchingError != ServiceResponseCode.Success)
      {
        _logger.LogInfo(Module.Name + ", Setting state to fault due to latching error");
        Module.SetFault(latchingError);
        // Throwing stops initialization before HomeArm and Home run, so a hand that may still grip
        // a plate is never homed.
        throw new ServiceResponseException("During initialization, assume the plate is in the hand to prevent dropping it inside the instrument", latchingError);
      }

      // The arm is homed before the hand.
      _logger.LogInfo("Homing arm.");
      Module.HomeArm();
      _logger.LogInfo("Homing arm finished.");
      _logger.LogInfo("Homing hand.");
      Module.Home();
      _logger.LogInfo("Homing hand finished.");
      _logger.LogInfo("End initializing ... " + Module.Name);
    }

    public void SetInitializationError()
    {
      Module.SetFault(ServiceResponseCode.HandInitializeError);
    }

    public ServiceResponseCode ReturnAbandonedPlatesToStorage()
    {
      // Every entry must implement IModuleWithPlate, or the cast fails while the loop enumerates.
      var modulesWithPlate = _modulesWithPlate.Cast<IModuleWithPlate>();

      var returnResults = new List<ServiceResponseCode>();

      foreach (var moduleWithPlate in modulesWithPlate)
      {
        var itcModuleWithPlate = moduleWithPlate as ITCModuleWithPlate;
        // Thermocycler modules are asked whether a plate is present after clamping; all other
        // modules use HasPlate. The query is wrapped in a delegate so that ReturnPlateIfNeeded can
        // run it inside its try block.
        var needReturnPlate = itcModuleWithPlate != null ? new NeedReturnPlate(itcModuleWithPlate.HasPlateAfterClamp) : new NeedReturnPlate(moduleWithPlate.HasPlate);
        returnResults.Add(ReturnPlateIfNeeded(needReturnPlate, (IModule)moduleWithPlate));
      }

      // Returns the first failure in module order, or Success if there is none. For example,
      // [Success, NoDrawerSlotAvailable, HandInitializeError] gives NoDrawerSlotAvailable, and an
      // empty list gives Success.
      return returnResults.FirstOrDefault(c => c != ServiceResponseCode.Success, ServiceResponseCode.Success);
    }

    public ServiceResponseCode ReturnPlatesToStorage()
    {
      // The hand is cleared before the other modules. If that fails, its code is returned and no
      // module is visited.
      var plateRecoveryResult = RecoverPlateFromHand();
      if (plateRecoveryResult != ServiceResponseCode.Success)
      {
        return plateRecoveryResult;
      }

      return ReturnAbandonedPlatesToStorage();
    }

    private ServiceResponseCode RecoverPlateFromHand()
    {
      if (!Module.HasPlate())
      {
        return ServiceResponseCode.Success;
      }

      // With every drawer faulted there is no destination, so nothing is moved.
      if (_drawerModules.All(x => x.IsFaulted))
      {
        _logger.LogError(Module.Name + ", All drawers are faulted");

        return ServiceResponseCode.AllDerivedModulesFaulted;
      }

      if (_instrumentSettings.Type == InstrumentType.Prime)
      {
        if (Module.HasPlate())
        {
          _logger.LogInfo(Module.Name + ", Detected plate on hand, returning to drawer without slot status check.");
          // On Prime instruments the plate goes to slot index 0 of the first drawer. The free-slot
          // list is not consulted or changed here.
          return ReturnPlateFromHand(new PlatePositionAtDrawer(_drawerModules.First(), 0));
        }
        else
        {
          _availableSlots ??= _availableSlotHelper.GetAllAvailableSlots();
          if (!_availableSlots.Any() || _drawerModules[0].Slots[0].IsPlatePresentInSlot)
          {
            _logger.LogInfo(Module.Name + ", Detected plate in drawer.");
            return ServiceResponseCode.Success;
          }

          return ServiceResponseCode.Success;
        }
      }

      _availableSlots ??= _availableSlotHelper.GetAllAvailableSlots();
      _logger.LogInfo(Module.Name + $", Trying to recover plate on hand ( plate could be there )");
      if (_availableSlots.Any())
      {
        // The hand takes the first free slot. For example, with free slots [A, B], the hand uses
        // A, and the first abandoned module plate then gets B.
        var destination = _availableSlots[0];
        var isPlateOnHand = Module.HasPlate();

        var result = ReturnPlateFromHand(destination);
        
        if (isPlateOnHand)
        {
          // Whether a plate was present is read before the move. The slot is consumed only when a
          // plate was actually there to occupy it.
          _availableSlots.RemoveAt(0);
        }

        return result;
      }
      else
      {
        _logger.LogInfo(Module.Name + ", No empty slot on drawer!!!");
        return ServiceResponseCode.NoDrawerSlotAvailable;
      }
    }

    private ServiceResponseCode ReturnPlateFromHand(PlatePositionAtDrawer platePositionAtDrawer)
    {
      IDrawerModule destinationModule = (IDrawerModule)platePositionAtDrawer.Module;

      var moveTask = new MovePlateTask(
        new PlateInfo(
          Module.Name, null, null, platePositionAtDrawer)
        { Uuid = string.Empty }, ReturnTaskType.PlateIsNotRelocated, false);
      // The move is run synchronously and its outcome is written into moveTask. That is why
      // ErrorCode is read only after Wait returns.
      new MovePlateCommand(Module, new PlatePosition(Module), platePositionAtDrawer, moveTask,
        destinationModule, null, _thermoCyclerModules, _barcodeScannerModule, _logger, _messageBus, _barcodesTracker).RunAsync().Wait();

      // The move may leave temporary errors on any module, so these are promoted to faults before
      // the result is reported.
      SetFaultOnTemporaryErrors();

      return moveTask.ErrorCode;

    }

    private ServiceResponseCode ReturnPlateIfNeeded(NeedReturnPlate needReturnPlate, IModule from)
    {
      try
      {
        // A ServiceResponseException thrown by the presence query is caught and its code returned,
        // so one unreadable module does not stop the loop over the others.
        var should = needReturnPlate();
        if (should == false)
        {
          return ServiceResponseCode.Success;
        }
      }
      catch (ServiceResponseException ex)
      {
        _logger.LogException(ex.Message, ex);
        return ex.ResponseCode;
      }

      _logger.LogInfo("Recovering plate from " + from.Name + " module");

      if (_instrumentSettings.Type == InstrumentType.Prime)
      {
        // On Prime the only destination is the first slot of the first drawer. Once that slot has
        // been used, the list is empty, and any further plate gets NoDrawerSlotAvailable, or
        // AllDerivedModulesFaulted if every drawer is faulted.
        _availableSlots ??= new List<PlatePositionAtDrawer>() { new PlatePositionAtDrawer(_drawerModules[0], _drawerModules[0].Slots[0].SlotIndex) };
      }
      else
      {
        _availableSlots ??= _availableSlotHelper.GetAllAvailableSlots();
      }

      if (!_availableSlots.Any())
      {
        var error = _drawerModules.All(x => x.IsFaulted) ? ServiceResponseCode.AllDerivedModulesFaulted : ServiceResponseCode.NoDrawerSlotAvailable;
        _logger.LogError($"Plate in {from.Name} module cannot be recovered because there is no eligible destination available ({error})");
        return error;
      }

      var destination = _availableSlots[0];

      // Both the hand and the source module must be healthy. The hand is checked first, so its
      // error code wins if both are faulted.
      var faultedModule = Array.Find(new IModule[] { Module, from }, e => e.IsFaulted);

      if (faultedModule != null)
      {
        _logger.LogError($"Plate in {from.Name} module cannot be recovered because required module is faulted ({faultedModule.Name}:{faultedModule.ErrorCode}).");
        return faultedModule.ErrorCode;
      }

      IDrawerModule destinationModule = (IDrawerModule)destination.Module;

      var moveTask = new MovePlateTask(
        new PlateInfo(
          from.Name, null, null, destination)
        { Uuid = string.Empty }, ReturnTaskType.PlateIsNotRelocated, false);
      new MovePlateCommand(
        Module, new PlatePosition(from), destination, moveTask, destinationModule, null, _thermoCyclerModules, _barcodeScannerModule, _logger, _messageBus, _barcodesTracker).RunAsync().Wait();

      SetFaultOnTemporaryErrors();

      // The slot is consumed whatever code the move returned.
      _availableSlots.RemoveAt(0);

      return moveTask.ErrorCode;

    }

    private void SetFaultOnTemporaryErrors()
    {
      // Every module with a temporary error other than Success is moved into a fault state with
      // that same code.
      var anyTemporary = _hardwareInfo.AllModules.Where(c => c.TemporaryError != ServiceResponseCode.Success);
      foreach (var module in anyTemporary)
      {
        module.SetFault(module.TemporaryError);
      }
    }

    /// <summary>
    /// Deferred plate-presence query, invoked only inside the try block in ReturnPlateIfNeeded.
    /// </summary>
    private delegate bool NeedReturnPlate();
  }
}
