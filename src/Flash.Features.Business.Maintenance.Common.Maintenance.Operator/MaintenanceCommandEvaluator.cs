/*
 * Collects readiness checks for a maintenance command and runs them together before the command
 * starts. Each Is* method adds a deferred check to a shared list and returns this, so calls chain.
 * CheckAndProceed then takes the hardware modules lock and runs the checks in order. It stops at
 * the first check that returns a code other than None, and runs the action only if every check
 * returns None. The list is cleared after a run, so each chain is meant to end in one
 * CheckAndProceed call. Conflict checks read the command container's slots to find work already
 * running on a module.
 */
using Talbetra.Flash.Common.Logger;
using Flash.Common.Instrument;
using Flash.Common.ServiceResponse;
using Flash.Module.Drawer;
using Flash.Module.Hand;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Storages.Cache.Abstractions;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Microplate;
using Flash.DataModel.Modules;
using System.Linq;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.DataModel.Plates;
using System.IO;
using Flash.Features.Business.Maintenance.Calibration.Core.Thermocycler.Concrete;
using Flash.Features.Business.Maintenance.Servicing.Core.Thermocycler.Concrete;
using Flash.Features.Business.Maintenance.Calibration.Core.PrimerRoller.Concrete;
using Flash.Module.PrimerRoller;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Features.Business.Maintenance.ExchangeRoller.Core;
using Flash.Features.Business.Maintenance.Servicing.Core.PrimerRoller.Concrete;
using Flash.Features.Business.Maintenance.Calibration.Core.Imager.Concrete;
using Flash.Features.Business.HandCalibration.Core.AutomaticCalibration.Concrete;
using Flash.Features.Business.HandCalibration.Core.ManualCalibration.Concrete;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Operator
{
    public class MaintenanceCommandEvaluator : IMaintenanceCommandEvaluator
    {
        private readonly ICSWLogger _logger;
        private readonly IHandModule _handModule;
        private readonly ICacheService _cacheService;
        private readonly IDrawerModule[] _drawerModules;
        private readonly IBarcodesTracker _barcodesTracker;
        private readonly IHardwareInfo _hardwareInfo;
        private readonly IMaintenanceCommandContainer _container;
        private readonly IMicroplateReferenceRepository _microplateRepository;

        /// <summary>
        /// Pending checks, in the order they were added. They run only inside CheckAndProceed, so
        /// module state is read under the modules lock, not when the check is registered.
        /// </summary>
        private readonly List<Func<ServiceResponseCode>> _activeChecks = new();

        public MaintenanceCommandEvaluator(ICSWLogger logger, ICacheService cacheService,
            IHardwareInfo hardwareInfo, IBarcodesTracker barcodesTracker, IMaintenanceCommandContainer container,
            IMicroplateReferenceRepository microplateRepository)
        {
            _logger = logger;
            _container = container;
            _cacheService = cacheService;
            _hardwareInfo = hardwareInfo;
            _barcodesTracker = barcodesTracker;
            _microplateRepository = microplateRepository;
            _handModule = hardwareInfo.HandModule;
            _drawerModules = hardwareInfo.DrawerModules;
        }

        /// <summary>
        /// Read from the cached instrument settings each time it is accessed, not once at
        /// construction.
        /// </summary>
        private InstrumentType InstrumentType { get => _cacheService.GetInstrumentSettingsJson().Type; }

        /// <summary>
        /// Adds a check that fails when the container already holds a command that conflicts with
        /// this command type on the target module.
        /// </summary>
        public IMaintenanceCommandEvaluator IsNoOtherCommandRun(string targetModuleName, string commandTypeName)
        {
            _activeChecks.Add(() =>
            {
                if (IsCommandConflicts(commandTypeName, targetModuleName, out ServiceResponseCode conflictCode))
                {
                    _logger.LogError($"Can not create {commandTypeName} for {targetModuleName}, other command is run on module, code: {conflictCode}");
                    return conflictCode;
                }

                return ServiceResponseCode.None;
            });

            return this;
        }

        /// <summary>
        /// Adds a check that reports the module's own health code first. A healthy but booked
        /// module gives ModuleIsBusy850.
        /// </summary>
        public IMaintenanceCommandEvaluator IsModuleReady(IModule targetModule)
        {
            _activeChecks.Add(() =>
            {
                if (!targetModule.IsModuleHealthy(out ServiceResponseCode moduleHealthResponseCode))
                {
                    return moduleHealthResponseCode;
                }

                return targetModule.Booked ? ServiceResponseCode.ModuleIsBusy850 : ServiceResponseCode.None;
            });

            return this;
        }

        /// <summary>
        /// Adds a check that passes only if a plate is present. A module that cannot report plates
        /// gives code 8001.
        /// </summary>
        public IMaintenanceCommandEvaluator IsAnyPlateInModule(IModule targetModule)
        {
            _activeChecks.Add(() =>
            {
                if (targetModule is not IModuleWithPlate plateModule)
                {
                    return ServiceResponseCode.PlateDetectionFailedMissingImplementationGeneric8001;
                }

                // HasPlate gives a nullable result. With no plate, a primer roller gets its own
                // code (243) and other modules get 800. With no answer (null), the code HasPlate
                // reported is passed on.
                return (plateModule.HasPlate(out ServiceResponseCode code)) switch
                {
                    true => ServiceResponseCode.None,
                    false => targetModule switch
                    {
                        IPrimerRollerModule => ServiceResponseCode.ThereIsNoPlateOnPrimerRollerNeeded243,
                        _ => ServiceResponseCode.ModuleHasNotSetPlateState800
                    },
                    _ => code
                };
            });

            return this;
        }

        /// <summary>
        /// Adds the opposite of IsAnyPlateInModule: a present plate counts as busy (850), and no
        /// plate passes.
        /// </summary>
        public IMaintenanceCommandEvaluator IsNoPlateInModule(IModule targetModule)
        {
            _activeChecks.Add(() =>
            {
                if (targetModule is not IModuleWithPlate plateModule)
                {
                    return ServiceResponseCode.PlateDetectionFailedMissingImplementationGeneric8001;
                }

                return (plateModule.HasPlate(out ServiceResponseCode code)) switch
                {
                    true => ServiceResponseCode.ModuleIsBusy850,
                    false => ServiceResponseCode.None,
                    _ => code
                };
            });

            return this;
        }

        /// <summary>
        /// Adds a check that throws, rather than returning a code, when the configured instrument
        /// type is not among the accepted ones.
        /// </summary>
        public IMaintenanceCommandEvaluator IsInstrumentType(params InstrumentType[] acceptableInstrumentTypes)
        {
            _activeChecks.Add(() =>
            {
                // With an empty argument list, All is true, so the check always throws.
                if (acceptableInstrumentTypes.All(it => it != InstrumentType))
                {
                    throw new InvalidOperationException($"Feature not provided for this Type of instrument.");
                }

                return ServiceResponseCode.None;
            });

            return this;
        }

        /// <summary>
        /// Adds a check that passes if the command is non-null and otherwise returns the given
        /// errorCode.
        /// </summary>
        public IMaintenanceCommandEvaluator IsCommandCurrentlyProcessed(ICommand command, ServiceResponseCode errorCode)
        {
            // Uses the command reference given at registration time. It does not re-read the
            // container when the check runs.
            _activeChecks.Add(() => command is not null ? ServiceResponseCode.None : errorCode);

            return this;
        }

        /// <summary>
        /// Adds a check on the hand module cached at construction: its health code first, then
        /// ModuleIsBusy850 unless the hand is free.
        /// </summary>
        public IMaintenanceCommandEvaluator IsHandReady()
        {
            _activeChecks.Add(() =>
            {
                if (!_handModule.IsModuleHealthy(out ServiceResponseCode moduleHealthResponseCode))
                {
                    return moduleHealthResponseCode;
                }

                return _handModule.Free ? ServiceResponseCode.None : ServiceResponseCode.ModuleIsBusy850;
            });

            return this;
        }

        /// <summary>
        /// Adds a check that finds which drawer slot holds the barcode, then requires that drawer
        /// to be healthy, its slot state valid, and the drawer unbooked and idle retracted.
        /// </summary>
        public IMaintenanceCommandEvaluator IsDrawerWithPlateReady(string barcode)
        {
            _activeChecks.Add(() =>
            {
                ThrowExceptionIfNoBarcode(barcode);

                PlatePositionAtDrawer drawerPositionOfPlate = _barcodesTracker.SearchBarcodeInDrawer(barcode);
                if (drawerPositionOfPlate is null)
                {
                    return ServiceResponseCode.PlatePositionAtDrawerNotFound810;
                }

                // The drawer array is indexed by the module ID, so the IDs must match array
                // positions.
                IDrawerModule drawerModule = _drawerModules[drawerPositionOfPlate.Module.ID];
                if (!drawerModule.IsModuleHealthy(out ServiceResponseCode responseCode))
                {
                    return responseCode;
                }

                if (!drawerModule.ValidateSlotState(drawerPositionOfPlate.DrawerSlot, out responseCode))
                {
                    return responseCode;
                }

                // The drawer counts as busy if it is booked or in any state other than
                // IdleRetracted, for example while extended.
                return (drawerModule.Booked || drawerModule.CurrentState != DrawerModuleState.IdleRetracted) switch
                {
                    true => ServiceResponseCode.ModuleIsBusy850,
                    false => ServiceResponseCode.None
                };
            });

            return this;
        }

        /// <summary>
        /// Same drawer checks as IsDrawerWithPlateReady, but on a given target position instead of
        /// one found by barcode. A null position logs an error and returns code 12400.
        /// </summary>
        public IMaintenanceCommandEvaluator IsDrawerReadyForHostingPlate(PlatePositionAtDrawer platePositionAtDrawer)
        {
            _activeChecks.Add(() =>
            {
                if (platePositionAtDrawer is null)
                {
                    _logger.LogError("No plate origin position. Probably task does not contain plate origin position at drawer.");
                    return ServiceResponseCode.ProcessPlateMoveCommandOriginPositionHasIncorrectValue12400_OriginPositionInDrawerIsNull;
                }

                IDrawerModule drawerModule = _drawerModules[platePositionAtDrawer.Module.ID];
                if (!drawerModule.IsModuleHealthy(out ServiceResponseCode responseCode))
                {
                    return responseCode;
                }

                if (!drawerModule.ValidateSlotState(platePositionAtDrawer.DrawerSlot, out responseCode))
                {
                    return responseCode;
                }

                return (drawerModule.Booked || drawerModule.CurrentState != DrawerModuleState.IdleRetracted) switch
                {
                    true => ServiceResponseCode.ModuleIsBusy850,
                    false => ServiceResponseCode.None
                };
            });

            return this;
        }

        /// <summary>
        /// Adds a check that passes only if the microplate repository has a reference for the
        /// barcode. An unknown barcode gives code 32.
        /// </summary>
        public IMaintenanceCommandEvaluator IsMicroplateDefinitionKnown(string barcode)
        {
            _activeChecks.Add(() =>
            {
                ThrowExceptionIfNoBarcode(barcode);

                IMicroplateReference microplateReference = _microplateRepository.GetFirstOrNull(barcode);
                return (microplateReference is not null) switch
                {
                    true => ServiceResponseCode.None,
                    false => ServiceResponseCode.MicroplateIsNotKnown32
                };
            });

            return this;
        }

        /// <summary>
        /// All checks run while the modules lock is held, and the using statement releases the lock
        /// when the method exits. If a check fails, code holds its response, the list is cleared,
        /// and default is returned without calling the action.
        /// </summary>
        public TResult CheckAndProceed<TResult>(Func<TResult> action, out ServiceResponseCode code)
        {
            using IDisposable lockWrapper = _hardwareInfo.ModulesLock.Lock();
            // Select is lazy, so checks after the first failure are never called. For example,
            // with a failed hand check followed by a drawer check, the drawer lookup does not run.
            foreach (ServiceResponseCode responseCode in _activeChecks.Select(check => check()))
            {
                if (responseCode is not ServiceResponseCode.None)
                {
                    code = responseCode;
                    _activeChecks.Clear();
                    return default;
                }
            }

            _activeChecks.Clear();
            code = ServiceResponseCode.None;
            return action();
        }

        private static void ThrowExceptionIfNoBarcode(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                throw new InvalidDataException("Provide barcode of plate expected in drawer.");
            }
        }

        /// <summary>
        /// Matches only the command types listed below. Any other type name reports no conflict.
        /// </summary>
        private bool IsCommandConflicts(string commandTypeName, string targetModuleName, out ServiceResponseCode code)
        {
            code = ServiceResponseCode.None;

            switch (commandTypeName)
            {
                case nameof(ThermocycleServicingCommand):
                case nameof(ThermocycleCalibrationCommand):
                    // Any command on the same thermocycler module conflicts. A servicing command
                    // gives 813, a calibration command 812, and any other command 850.
                    if (_container.ThermocyclerCommands.TryGetValue(targetModuleName, out ICommand cmd))
                    {
                        code = cmd switch
                        {
                            ThermocycleServicingCommand => ServiceResponseCode.ThereIsOtherServicingCommandInProgress813,
                            ThermocycleCalibrationCommand => ServiceResponseCode.ThereIsOtherCalibrationCommandInProgress812,
                            _ => ServiceResponseCode.ModuleIsBusy850,
                        };

                        return true;
                    }
                    break;
                case nameof(PrimeServiceCommand):
                case nameof(ExchangeRollerCommand):
                case nameof(PrimerRollCalibrationCommand):
                case nameof(PrimerFillingCalibrationCommand):
                    // Looks up only the entry for the same command class name, so a null entry
                    // left by AbandonCommand counts as free. A filling calibration gives 1808, a
                    // roll calibration 1804, and any other command 850.
                    if (_container.PrimerCommands.TryGetValue(commandTypeName, out ICommand primerCommand) && primerCommand is not null)
                    {
                        code = primerCommand switch
                        {
                            PrimerFillingCalibrationCommand => ServiceResponseCode.ThereIsOtherLdCalibrationCommandInProgress1808,
                            PrimerRollCalibrationCommand => ServiceResponseCode.ThereIsOtherCalibrationCommandInProgress1804,
                            _ => ServiceResponseCode.ModuleIsBusy850,
                        };

                        return true;
                    }
                    break;
                case nameof(ImagerCalibrationCommand):
                    // One imager slot, so any stored imager command blocks a new one.
                    if (_container.ImagerCommand is not null)
                    {
                        code = ServiceResponseCode.ThereIsOtherImagerCalibrationCommandInProgress809;
                        return true;
                    }
                    break;
                case nameof(ManualHandCalibrationCommand):
                case nameof(AutomaticHandCalibrationCommand):
                    // Any command in the hand slot, including a MovePlateCommand, blocks a new
                    // hand calibration.
                    if (_container.HandCommand is not null)
                    {
                        code = ServiceResponseCode.ThereIsOtherHandCalibrationCommandInProgress802;
                        return true;
                    }
                    break;
            }

            return false;
        }
    }
}
