/*
 * Registers the application lifecycle services and, once the app is built, connects hardware
 * module events to saved settings, audio alerts and drawer handling.
 * AddApplicationLifecycleHandlers runs on the service collection before the build.
 * SetupModuleEvents runs on the built app: it forces some services into existence, then subscribes
 * fault and fault-cleared handlers that write latching errors and error counters through the cache
 * and the config saver. It then routes drawer button, drawer push and invalid plate presence
 * events to ExtendOrRetractPlateLoader on background tasks, and finally restores the backup.
 */
#nullable enable

using System.Diagnostics.CodeAnalysis;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.DataModel.Modules;
using Flash.DataModel.Service;
using Flash.Features.Business.DataBackup.Abstractions;
using Flash.Features.Business.HardwareStatistics.Abstractions.Models;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.Audio.Bus;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.LabAutomation.Abstractions;
using Flash.Features.Business.Maintenance.Calibration.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.Business.PlateProcessing.Operator.Operator;
using Flash.Features.Business.PlateProcessing.Operator.Operator.Drawer;
using Flash.Features.Debugging.ModuleDebugInfoDump;
using Flash.Features.LowLevel.ApplicationLifecycle.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Core;
using Flash.Features.LowLevel.ApplicationLifecycle.Core.Interfaces;
using Flash.Features.LowLevel.InstrumentBuilder.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Deprecated;
using Flash.Module.Common.Exceptions;
using Flash.Module.Common.States;
using Flash.Module.Drawer;
using Flash.Module.Thermocycler;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Utils.Misc;
using Talbetra.Flash.Common.Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Redbus.Events;
using CacheExtensions = Microsoft.Extensions.Caching.Memory.CacheExtensions;
using HardwareInfo = Flash.Common.Services.HardwareInfo;
using LoggedUser = Flash.Common.Services.LoggedUser;
using LowLevelLogging = Flash.Features.LowLevel;


namespace Flash.Features.LowLevel.ApplicationLifecycle.Registrations;

[ExcludeFromCodeCoverage]
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Must be called before the service provider is built. The initializers are transient, so each
    /// resolution creates a new instance.
    /// </summary>
    public static void AddApplicationLifecycleHandlers(this IServiceCollection services)
    {
        services.AddTransient<IHandInitializer, HandInitializer>();
        // IPlateReturn is a separate transient registration of HandInitializer, so resolving
        // IHandInitializer and IPlateReturn yields two different HandInitializer objects.
        services.AddTransient<IPlateReturn, HandInitializer>();
        services.AddTransient<IDrawerInitializer, DrawerInitializer>();
        services.AddTransient<IThermoCyclerInitializer, ThermoCyclerInitializer>();
        services.AddTransient<IImagerInitializer, ImagerInitializer>();
        services.AddTransient<IPrimerRollerInitializer, PrimerRollerInitializer>();
        services.AddTransient<IBarcodeScannerInitializer, BarcodeScannerInitializer>();

        services.AddSingleton<IInitializeOperator, InitializeOperator>();
        // Forwards IInstrumentRecovery to the single IInitializeOperator instance, so both
        // interfaces share one object and one state.
        services.AddSingleton<IInstrumentRecovery>(sp => sp.GetRequiredService<IInitializeOperator>());
        // The factory runs once, on first resolution. Consumers of this type therefore get the
        // RecoveryStateData reference that existed at that moment, even if the property later
        // returns another object.
        services.AddSingleton(sp => sp.GetRequiredService<IInstrumentRecovery>().RecoveryStateData);

        services.AddSingleton<IApplicationInitializer, ApplicationInitializer>();
        services.AddSingleton<IApplicationFinalizer, ApplicationFinalizer>();
    }
        /// <summary>
    /// Initialize and subscribes events in other layers.
    /// </summary>
    public static void SetupModuleEvents(this IApplicationBuilder app)
    {
        // The resolved instances are discarded; resolving them only forces their construction
        // before any module events are wired.
        _ = app.ApplicationServices.GetRequiredService<IImageTransferManager>(); // Make sure FIT is initialized
        _ = app.ApplicationServices.GetRequiredService<IFlashErrorNotification>(); // Make sure FED is initialized
        // Module fault handlers are subscribed before InitializeApplication, which ends with the
        // backup restore.
        SetupInstrumentModules(app);
        InitializeApplication(app);
    }

    /// <summary>
    /// Applies a chain of guards before moving the named drawer. Each path that does not throw
    /// publishes exactly one EjectRetractCompletedResponse on the Redbus event bus. When the call
    /// comes from an event, it runs on a Task.Run thread, so the sleeps and blocking waits below do
    /// not hold up the hardware event.
    /// </summary>
    private static void ExtendOrRetractPlateLoader
    (
        IMemoryCache memoryCache,
        HardwareInfo.Abstractions.IHardwareInfo hardwareInfo,
        IDrawerService drawerService,
        IMessageBus messageBus,
        LoggedUser.Abstractions.ILoggedUserService loggedUserService,
        ICalibrationStatusService calibrationStatusService,
        string moduleName,
        bool pushedManually,
        ICSWLogger logger
    )
    {
        // A new helper is built per call; it is used only to notify about manual drawer actions.
        var messagePublisherHelper = new MessagePublisherHelper(messageBus, loggedUserService);

        // The drawer name must match exactly. SingleOrDefault throws InvalidOperationException if
        // two drawers share the name.
        var drawerModule = hardwareInfo.DrawerModules.SingleOrDefault(dw => dw.Name == moduleName);
        // An unknown drawer name is logged and thrown. The event handlers that call this method
        // log the exception again and rethrow it into their task.
        if (drawerModule is null)
        {
            ModuleNotFoundException ex = new ModuleNotFoundException("Cannot find Drawer with name " + moduleName);
            logger.LogException("Cannot find Drawer with name " + moduleName, ex);
            throw ex;
        }
        // The login state is read once here. Only a false value triggers the single delayed retry
        // below.
        var userLoggedIn = loggedUserService.IsLoggedToCsw;

        if (drawerModule is null)
        {
            ModuleNotFoundException ex = new ModuleNotFoundException("Cannot find Drawer with name " + moduleName);
            logger.LogException("Cannot find Drawer with name " + moduleName, ex);
            throw ex;
        }
        if (!userLoggedIn)
        {
            // The retry sleeps one second and reads the login state again. It is not repeated, so
            // a user still logged out after that second gets UserNotLoggedIn.
            userLoggedIn = RetryLoggedInCheck(loggedUserService, logger);
            if (userLoggedIn is false)
            {
                // Nothing is moved; the caller only learns the reason through the published
                // response.
                var response = new EjectRetractCompletedResponse(moduleName, drawerModule.ID, ServiceResponseCode.UserNotLoggedIn);
                RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
                return;
            }
        }
        {
            // A drawer booked externally is refused before the calibration and clear-error checks
            // are made.
            if (drawerModule.IsExternallyBooked)
            {
                var response = new EjectRetractCompletedResponse(moduleName, drawerModule.ID, ServiceResponseCode.CommandDeniedExternallyBooked);
                RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
                return;
            }
        }


        // While calibration is in progress, the denial is published and no further steps run,
        // including the manual-action notification and the beep.
        if (calibrationStatusService.IsCalibrationInProgress is true)
        {
            var response = new EjectRetractCompletedResponse(moduleName, drawerModule.ID, ServiceResponseCode.CalibrationGuiInProgress);
            RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
        }
        else
        {
            // TryGetValue returns false when the key is absent, and both values must be true to
            // deny. For example, if the key is present with false, or missing, the drawer proceeds
            // to move.
            var pushedButtonIsDisabled = memoryCache.TryGetValue("CLEARING_ERRORS_IN_PROGRESS", out bool hasPressedClearError);
            if (pushedButtonIsDisabled is true && hasPressedClearError is true)
            {
                var response = new EjectRetractCompletedResponse(moduleName, drawerModule.ID, ServiceResponseCode.DrawerPushButtonDisabled);
                RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(response));
            }
            else
            {
                EjectRetractCompletedResponse eventResult;
                // A physical push on a drawer that is already Opened produces a
                // DrawerIsAlreadyOpened result without calling the drawer service. Every other
                // case lets the service decide, including button presses on an open drawer.
                if (pushedManually is true && drawerModule.CurrentState == DrawerModuleState.Opened)
                {
                    eventResult = new EjectRetractCompletedResponse(moduleName, drawerModule.ID, ServiceResponseCode.DrawerIsAlreadyOpened, DrawerModuleState.Opened);
                }
                else
                {
                    // The current user name is passed along with the drawer; the service builds
                    // the result that is published below.
                    eventResult = drawerService.EjectOrRetractDrawer(drawerModule, loggedUserService.UserName);
                }

                // The manual-action message is sent only while the drawer has not yet been
                // notified after its booking release. Wait blocks this background thread, so that
                // message is published before the Redbus response.
                if (drawerModule.HasBeenNotifiedAfterBookRelease is false)
                {
                    messagePublisherHelper.PublishDrawerManualAction(drawerModule, eventResult, pushedManually).Wait();
                }

                RedbusMessageBus.Instance.EventBus.Publish(new PayloadEvent<EjectRetractCompletedResponse>(eventResult));

                // Beep only if drawer already opened
                if (eventResult.Status is ServiceResponseCode.DrawerIsAlreadyClosed or ServiceResponseCode.DrawerIsAlreadyOpened)
                {
                    messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Beep));
                }
            }
        }
    }

    /// <summary>
    /// This part should be in the <see cref="ApplicationInitializer" /> but due to circular dependency it needs to be done after building complete app.
    /// </summary>
    private static void InitializeApplication(IApplicationBuilder app)
    {
        // Services are resolved from the built provider because they cannot be injected into
        // ApplicationInitializer.
        var logger = app.ApplicationServices.GetRequiredService<ICSWLogger>();
        var taskSequencer = app.ApplicationServices.GetRequiredService<ITaskSequencer>();
        _ = app.ApplicationServices.GetRequiredService<IFlashPlateInfoDataEventHub>(); // Make sure FPE is initialized
        var messageBus = app.ApplicationServices.GetRequiredService<IMessageBus>();
        // When a running plate is taken out of a drawer, the handler logs its position and
        // barcode, beeps, and publishes a PlateRemovedFromLockedDrawer response.
        taskSequencer.RunningPlateRemovedFromDrawer += (_, plate) =>
        {
            logger.LogInfo($"TaskSequencer_RunningPlateRemovedFromDrawer at {plate.InitialPosition} with barcode {plate.PlateInfo.Barcode}");
            messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Beep));

            // The task returned by PublishAsync is not awaited, so the handler returns without
            // waiting for subscribers.
            Flash.Infrastructure.Messaging.Abstractions.Deprecated.RedbusMessageBus.Instance.EventBus.PublishAsync(new PayloadEvent<Flash.Common.ServiceResponse.ServiceResponse>(new Flash.Common.ServiceResponse.ServiceResponse(Flash.Common.ServiceResponse.ServiceResponseCode.PlateRemovedFromLockedDrawer)));
        };

        // NormalOperator is resolved by its concrete type, so it must be registered under that
        // type and not only under an interface.
        var operatorInstance = app.ApplicationServices.GetRequiredService<NormalOperator>();
        var drawerService = app.ApplicationServices.GetRequiredService<IDrawerService>();
        var hardwareInfo = app.ApplicationServices.GetRequiredService<HardwareInfo.Abstractions.IHardwareInfo>();
        var loggedUserService = app.ApplicationServices.GetRequiredService<LoggedUser.Abstractions.ILoggedUserService>();
        var thermocyclerCalibrationStatusService = app.ApplicationServices.GetRequiredService<ICalibrationStatusService>();
        var memoryCache = app.ApplicationServices.GetRequiredService<IMemoryCache>();
        // Button presses pass pushedManually as false, so an already opened drawer is still handed
        // to the drawer service.
        hardwareInfo.DrawerButtonPressed += (_, args) =>
        {
            // User pressed PULL BUTTON on plate loader. We might wait here.
            Task.Run(() =>
            {
                try
                {
                    // Real drawer button has been pressed by user only if isManually is true
                    ExtendOrRetractPlateLoader(memoryCache, hardwareInfo, drawerService, messageBus, loggedUserService, thermocyclerCalibrationStatusService, args.Drawer.Name, false, logger);
                }
                catch (Exception ex)
                {
                    // The exception is logged here before it is rethrown, because the task
                    // returned by Task.Run is not awaited by anyone.
                    logger.LogError("An error occured while handling DrawerButtonPressed event.", ex);
                    throw;
                }
            });
        };

        // A physical push passes pushedManually as true. That enables the already-opened shortcut
        // in ExtendOrRetractPlateLoader.
        hardwareInfo.DrawerPushed += (_, args) =>
        {
            // User pressed PULL BUTTON on plate loader. We might wait here.
            Task.Run(() =>
            {
                try
                {
                    ExtendOrRetractPlateLoader(memoryCache, hardwareInfo, drawerService, messageBus, loggedUserService, thermocyclerCalibrationStatusService, args.Drawer.Name, true, logger);
                }
                catch (Exception ex)
                {
                    logger.LogError("An error occured while handling DrawerPushed event.", ex);
                    throw;
                }
            });
        };

        // Null event arguments are ignored. Otherwise the drawer is identified by args.ModuleName
        // and handled as a non-manual request.
        operatorInstance.InvalidDrawerPlatePresence += (_, args) =>
        {
            if (args is null)
                return;
            Task.Run(() =>
            {
                try
                {
                    ExtendOrRetractPlateLoader(memoryCache, hardwareInfo, drawerService, messageBus, loggedUserService, thermocyclerCalibrationStatusService, args.ModuleName, false, logger);
                }
                catch (Exception ex)
                {
                    logger.LogError("An error occured while handling InvalidDrawerPlatePresence event.", ex);
                    throw;
                }
            });
        };

        // Should be before last, but is here to avoid circular dependency
        var backupDatabase = app.ApplicationServices.GetRequiredService<IBackupService>();
        // The restore runs only after every drawer and sequencer subscription above is in place.
        backupDatabase.Restore();
    }

    /// <summary>
    /// Subscribes one fault handler and one fault-cleared handler for each kind of module. Each
    /// handler reads the module settings from the cache, changes them, and saves them with
    /// SavePartial under that module's config key. The TC modules and drawers get one pair of
    /// handlers per instance.
    /// </summary>
    private static void SetupInstrumentModules(IApplicationBuilder app)
    {
        var instrumentModules = app.ApplicationServices.GetRequiredService<IInstrumentModules>();
        var cacheService = app.ApplicationServices.GetRequiredService<ICacheService>();
        var configFileSaver = app.ApplicationServices.GetRequiredService<IConfigFileSaver>();
        var debugInfosDumper = app.ApplicationServices.GetRequiredService<IModulesDebugInfosDumper>();
        var messageBus = app.ApplicationServices.GetRequiredService<IMessageBus>();
        var logger = app.ApplicationServices.GetRequiredService<ICSWLogger>();

        // The error counter grows on every faulted state change. The error sound plays only when
        // the event arguments ask for it; the existing comment explains which fault state changes
        // that covers.
        instrumentModules.Hand.OnStateChanged += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null && module.IsFaulted)
            {
                // Only beep if the state change was a fault state change from NORMAL_OPERATION, if it is a fault state change from FAULT_CLEARED, do not beep
                if (args.PlaySoundWhenError == true)
                {
                    messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));
                }

                var settings = cacheService.GetHandModuleSettings();
                // The module's ErrorCode enum is stored as its integer value so that the last
                // error stays saved in the settings.
                settings.LatchingError = (int)module.ErrorCode;
                settings.HardwareStatistic.ErrorCounter++;
                configFileSaver.SavePartial(settings, ConfigCacheKey.Hand);

                // A failing debug dump is only logged. Because the dump runs after the save, a
                // dump failure never prevents the settings from being written.
                MiscUtils.TryCatchAction(
                    () => debugInfosDumper.Dump(logger),
                    ex => logger.LogException("Unable to dump modules debug infos.", ex)
                );
            }
        };

        // On fault clear, the handler stores the module's ErrorCode as it is at that moment rather
        // than a fixed zero.
        instrumentModules.Hand.OnFaultCleared += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null)
            {
                var settings = cacheService.GetHandModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;
                configFileSaver.SavePartial(settings, ConfigCacheKey.Hand);
            }
        };

        // The Imager always plays the error sound on a fault, with no check of the event
        // arguments.
        instrumentModules.Imager.OnStateChanged += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null && module.IsFaulted)
            {
                messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));

                var settings = cacheService.GetImagerModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;

                // The handler assumes the statistic is an ImagerStatistic. Any other type makes
                // the as-cast yield null, and the increment below then throws.
                var imagerHardwareStatistic = settings.HardwareStatistic as ImagerStatistic;
                imagerHardwareStatistic!.ErrorCounter += 1;

                configFileSaver.SavePartial(settings, ConfigCacheKey.Imager);

                MiscUtils.TryCatchAction(
                    () => debugInfosDumper.Dump(logger),
                    ex => logger.LogException("Unable to dump modules debug infos.", ex)
                );
            }
        };

        // Unlike the other modules, the Imager's fault-cleared handler sets the latching error to
        // 0 without looking at the sender.
        instrumentModules.Imager.OnFaultCleared += (sender, args) =>
        {
            var settings = cacheService.GetImagerModuleSettings();
            settings.LatchingError = 0;
            configFileSaver.SavePartial(settings, ConfigCacheKey.Imager);
        };

        // The barcode scanner saves its latching error on a fault but has no error counter to
        // increment.
        instrumentModules.BarcodeScanner.OnStateChanged += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null && module.IsFaulted)
            {
                messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));

                var settings = cacheService.GetBarcodeScannerModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;

                configFileSaver.SavePartial(settings, ConfigCacheKey.BarcodeScanner);

                MiscUtils.TryCatchAction(
                    () => debugInfosDumper.Dump(logger),
                    ex => logger.LogException("Unable to dump modules debug infos.", ex)
                );
            }
        };

        instrumentModules.BarcodeScanner.OnFaultCleared += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null)
            {
                var settings = cacheService.GetBarcodeScannerModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;

                configFileSaver.SavePartial(settings, ConfigCacheKey.BarcodeScanner);
            }
        };

        instrumentModules.PrimerRoller.OnStateChanged += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null && module.IsFaulted)
            {
                messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));

                var settings = cacheService.GetPrimerRollerModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;

                // The handler assumes a PrimerRollerStatistic. Any other type leaves the value
                // null, and the increment throws.
                var primerRollerHardwareStatistic = settings.HardwareStatistic as PrimerRollerStatistic;
                primerRollerHardwareStatistic!.ErrorCounter += 1;

                configFileSaver.SavePartial(settings, ConfigCacheKey.PrimerRoller);

                MiscUtils.TryCatchAction(
                    () => debugInfosDumper.Dump(logger),
                    ex => logger.LogException("Unable to dump modules debug infos.", ex)
                );
            }
        };

        instrumentModules.PrimerRoller.OnFaultCleared += (sender, args) =>
        {
            var module = sender as IModule;
            if (module is not null)
            {
                var settings = cacheService.GetPrimerRollerModuleSettings();
                settings.LatchingError = (int)module.ErrorCode;

                configFileSaver.SavePartial(settings, ConfigCacheKey.PrimerRoller);
            }
        };

        // Each TC module gets its own handlers. Settings are found by module name, which also
        // returns the config key to save under.
        for (var i = 0; i < instrumentModules.TCModules.Length; i++)
        {
            var tcModule = instrumentModules.TCModules[i];
            tcModule.OnStateChanged += (sender, args) =>
            {
                var module = sender as IModule;
                if (module is not null && module.IsFaulted)
                {
                    messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));

                    var (settings, key) = cacheService.GetThermocyclerModuleSettings(module.Name);
                    settings.LatchingError = (int)module.ErrorCode;

                    // The handler assumes a ThermocyclerStatistic. Any other type leaves the value
                    // null, and the increment throws.
                    var tcHardwareStatistic = settings.HardwareStatistic as ThermocyclerStatistic;
                    tcHardwareStatistic!.ErrorCounter++;

                    // The fault reason is saved along with the error code. The matching
                    // fault-cleared handler sets it back to null.
                    settings.Reason = args.Reason;
                    configFileSaver.SavePartial(settings, key);

                    MiscUtils.TryCatchAction(
                        () => debugInfosDumper.Dump(logger),
                        ex => logger.LogException("Unable to dump modules debug infos.", ex)
                    );
                }
            };

            tcModule.OnFaultCleared += (sender, args) =>
            {
                var module = sender as IModule;

                if (module is not null)
                {
                    var (settings, key) = cacheService.GetThermocyclerModuleSettings(module.Name);

                    settings.LatchingError = (int)module.ErrorCode;
                    settings.Reason = null;
                    configFileSaver.SavePartial(settings, key);
                }
            };
        }

        // Each drawer gets a fault handler, a fault-cleared handler and a slot status handler, all
        // saving under the key returned for that drawer's name.
        foreach (var drawerModule in instrumentModules.Drawers)
        {
            drawerModule.OnStateChanged += (sender, args) =>
            {
                var module = sender as IModule;
                if (module is not null && module.IsFaulted)
                {
                    messageBus.PublishRequest(new AudioEventRequest(AudioEvent.Error));

                    var (settings, key) = cacheService.GetDrawerModuleSettings(module.Name);
                    settings.LatchingError = (int)module.ErrorCode;

                    settings.HardwareStatistic.ErrorCounter++;

                    configFileSaver.SavePartial(settings, key);

                    MiscUtils.TryCatchAction(
                        () => debugInfosDumper.Dump(logger),
                        ex => logger.LogException("Unable to dump modules debug infos.", ex)
                    );
                }
            };

            drawerModule.OnFaultCleared += (sender, args) =>
            {
                var module = sender as IModule;
                if (module is not null)
                {
                    var (settings, key) = cacheService.GetDrawerModuleSettings(module.Name);
                    settings.LatchingError = (int)module.ErrorCode;
                    configFileSaver.SavePartial(settings, key);
                }
            };
            drawerModule.DrawerSlotStatusChanged += (sender, args) =>
            {
                var module = sender as IModule;
                if (module is not null)
                {
                    var (settings, key) = cacheService.GetDrawerModuleSettings(module.Name);
                    // The slot status is written as an integer into the slot at SlotIndex. That
                    // index must be a valid position in SlotSettings.
                    settings.SlotSettings[args.SlotIndex].LatchingError = (int)args.Status;
                    configFileSaver.SavePartial(settings, key);
                }
            };
        }
    }

    /// <summary>
    /// Blocks the calling thread for one second, logs the retry, then reads the login state once
    /// more and returns it without retrying again.
    /// </summary>
    private static bool RetryLoggedInCheck(LoggedUser.Abstractions.ILoggedUserService loggedUserService, Talbetra.Flash.Common.Logger.ICSWLogger logger)
    {
        // Due to some issues, we had to workaround it by adding this retry mechanism.
        // We need to detect the issue here.
        Thread.Sleep(1000);
        logger.LogDebug("Retrying to check if the user is logged in. Waiting 1000 ms");

        return loggedUserService.IsLoggedToCsw;
    }
}
