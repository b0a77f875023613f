/*
 * Builds, configures and runs the instrument's web service: Main calls CreateApplication, then
 * Start, then checks for another running instance before entering the host's run loop.
 * CreateApplication sets up logging, reads the shipped settings through one CacheService, chooses
 * the listening address, registers services and builds the request pipeline. The same CacheService
 * instance is registered as ICacheService and IConfigFileSaver and also supplies the system
 * settings put into ConfigurationHolder. Start only attaches handlers, so the application's
 * initialization waits until the host has actually started. Requests are authenticated by a policy
 * scheme that picks the JWT scheme from the token's issuer.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.InteropServices;
using Flash.Common.Services.LoggedUser;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.Common.Services.JournalLogs.Abstractions;
using Flash.Common.Services.JournalLogs.Core;
using Flash.Common.Services.RemovableDisk.Abstractions;
using Flash.Common.Services.RemovableDisk.Core;
using Flash.Common.Services.Rebooting.Abstractions;
using Flash.Common.Services.Rebooting.Core;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions;
using Flash.Features.Business.Maintenance.Common.Maintenance.Registrations;
using Flash.Features.Business.Maintenance.ErrorClearing.Core;
using Flash.Features.Business.DataBackup.Abstractions;
using Flash.Features.Business.DataBackup.Core;
using Flash.Features.Business.InternalReporting.Abstractions;
using Flash.Features.Business.InternalReporting.Core;
using Flash.Features.Business.TemporaryDataCleaners.Abstractions;
using Flash.Features.Business.TemporaryDataCleaners.Core;
using Flash.Features.Debugging.ModuleDebugInfoDump;
using Flash.Operator.FirmwareCompatibility;
using Flash.Connectors.SuiteConnector.Registrations;
using Flash.DataModel.Norvolio.Attributes;
using Flash.Feature.LowLevel.SuiteSynchronization.Core.Worker;
using Flash.Feature.LowLevel.SuiteSynchronization.Registrations;
using Flash.Features.Business.LabAutomation.Registrations;
using Flash.Features.Business.LabwareFiles.Registrations;
using Flash.Features.Business.ResourcesAvailability.Abstractions;
using Flash.Features.Business.ResourcesAvailability.Core;
using Flash.Features.Business.SoftwareUpdate.Registrations;
using Flash.Features.Business.SupportPackages.Registrations;
using Flash.Features.Business.SuiteConnectionConfigurator.Abstractions;
using Flash.Features.Business.SuiteConnectionConfigurator.Core;
using Flash.Features.LowLevel.AuditTrail.Abstractions;
using Flash.Features.LowLevel.AuditTrail.Core;
using Flash.Features.LowLevel.HardcodedUsers.Abstractions;
using Flash.Features.LowLevel.HardcodedUsers.Core;
using Flash.Features.LowLevel.Logging.Registrations;
using Flash.Features.LowLevel.PlateOwnership.Abstractions;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Features.Business.PlateCreating.Core;
using Flash.Features.Business.PlateSchedule.Abstractions;
using Flash.Features.Business.PlateSchedule.Core;
using Flash.Common.Configuration;
using Flash.Module.ThermoCycler;
using Flash.Features.LowLevel.PlateOwnership.Core;
using Flash.Features.LowLevel.SuiteConnectionTesting.Core.Worker;
using Flash.Features.LowLevel.SuiteConnectionTesting.Registrations;
using Flash.Infrastructure.DeviceAdapters.Registrations;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Features.LowLevel.InstrumentBuilder.Registrations;
using Flash.Features.LowLevel.ApplicationLifecycle.Abstractions;
using Flash.Features.LowLevel.ApplicationLifecycle.Registrations;
using Flash.Features.Business.NetworkConfigurator.Abstractions;
using Flash.Features.Business.NetworkConfigurator.Core;
using Flash.Features.Business.PlateProcessing.Abstractions;
using Flash.Features.Business.SystemSettingsManager.Abstractions;
using Flash.Features.Business.SystemSettingsManager.Core;
using Flash.Features.Business.PlateProcessing.Core;
using Flash.Features.Business.PlateProcessing.Registrations;
using Flash.Features.LowLevel.AutoFocus.Registrations;
using Flash.Features.LowLevel.ImagingPosition.Abstractions;
using Flash.Features.LowLevel.ImagingPosition.Core;
using Flash.DataModel.EventArguments;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Infrastructure.Messaging.Abstractions.Messages;
using MediatR;
using Flash.Infrastructure.Messaging.Core;
using Flash.Infrastructure.SignalRMessaging.Abstractions;
using Flash.NorvoLio.Client;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.Cache.Abstractions.Extensions;
using Flash.Storages.Cache.Core;
using Flash.Storages.Entities.Configuration;
using Flash.Storages.Entities.Handlers;
using Flash.Storages.Entities.Services.Interfaces;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Storages.PlateStore.Core;
using Flash.UIService.Configuration;
using Flash.UIService.Helpers;
using Flash.UIService.Middlewares;
using Flash.Utils.Platform;
using Flash.Utils.Platform.Interfaces;
using Flash.Utils.Serialization.Json;
using log4net;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using SignalRMessaging.Core;
using Talbetra.Flash.Common.Logger;

namespace Flash.UIService
{
    public class Program
    {
        /// <summary>
        /// The path FlashHub is mapped at in ConfigurePipeline.
        /// </summary>
        public const string HubRoute = "/hubs/flash";

        /// <summary>
        /// Names of the two JWT bearer schemes and of the policy scheme that forwards to one of
        /// them per request.
        /// </summary>
        private const string SchemeNorvoLio = "scheme-norvolio";
        private const string SchemeLocal = "scheme-local";
        private const string SchemeSelector = "scheme-selector";
        /// <summary>
        /// Issuer value that makes IsLocalToken send a token to scheme-local instead of
        /// scheme-norvolio.
        /// </summary>
        private const string LocalIssuer = "local";

        /// <summary>
        /// Kept in a static field so the SIGTERM registration stays alive for the whole process;
        /// disposing it would remove the handler.
        /// </summary>
        private static PosixSignalRegistration _sigTermRegistration;

        /// <summary>
        /// The order matters: the application is built and its start handlers attached before the
        /// instance check, and only app.Run starts the host.
        /// </summary>
        public static void Main(string[] args)
        {
            WebApplication app = CreateApplication(args);
            Start(app);

            // The count includes this process, so more than one means another instance is running.
            if (CswProcessHelper.CountInstances() > 1)
            {
                // Answering no returns without app.Run, so the host never starts and the
                // initializer attached in Start never runs.
                if (!ConsoleHelper.YesOrNoQuestion("Another instance of the application service is running. Stop it and start this one?"))
                {
                    return;
                }

                CswProcessHelper.KillOtherInstances();
            }

            // Blocks until the host stops.
            app.Run();
        }

        /// <summary>
        /// Everything the start does before the host runs: logging, services and the request pipeline.
        /// The working directory is the application's folder, where its settings are.
        /// </summary>
        public static WebApplication CreateApplication(string[] args)
        {
            // Relative settings paths are resolved against the application's folder, whatever
            // directory the process was launched from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            LoggingConfigurator.Configure();
            ILog persistentLog = LogManager.GetLogger(typeof(Program).Assembly, LoggerNames.CSW_LOGGER_NAME);
            // Unhandled exceptions reported by the listener go to the persistent log, as errors or
            // as information according to the flag it passes.
            UnhandledExceptionsListener.SubscribeToEvents((message, isError) =>
            {
                if (isError)
                {
                    persistentLog.Error(message);
                }
                else
                {
                    persistentLog.Info(message);
                }
            });

            // The content root is the application's folder too, so the static directories in
            // ConfigurePipeline are looked up there.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            // Not optional: a missing appsettings.json makes the start throw here.
            builder.Configuration.AddJsonFile(FilePathResolver.ResolvePath("Config/appsettings.json"), optional: false);

            // Created before the container exists because its settings are needed now (system
            // settings and the web service port); this same instance is registered later in
            // ConfigureServices.
            var cacheService = new CacheService();
            ConfigurationHolder.Configuration = cacheService.GetSystemSettings();
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                int port = cacheService.GetApplicationSettingsConfigJson().ControlSoftwareSettings.WebServicePort;
                builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            }

            ConfigureServices(builder.Services, cacheService);

            WebApplication app = builder.Build();
            ConfigurePipeline(app);
            return app;
        }

        /// <summary>
        /// What the start adds for the host's run: the modules' and drawers' event handling, the finalizer on stopping
        /// and, once started, the application's initialization (modules, recovery of abandoned plates, workers).
        /// </summary>
        public static void Start(WebApplication app)
        {
            app.SetupModuleEvents();
            app.Services.GetRequiredService<IApplicationFinalizer>().RegisterShutdown();
            IApplicationInitializer initializer = app.Services.GetRequiredService<IApplicationInitializer>();
            ICSWLogger logger = app.Services.GetRequiredService<ICSWLogger>();
            // InitializeAsync runs on the thread pool once the host has started, so it does not
            // hold up the start; if it faults, the exception is only logged and the host keeps
            // running.
            app.Lifetime.ApplicationStarted.Register(() => Task.Run(initializer.InitializeAsync).ContinueWith(
                task => logger.LogException("The application initialization failed.", task.Exception),
                TaskContinuationOptions.OnlyOnFaulted));
        }

        private static void ConfigureServices(IServiceCollection services, CacheService cacheService)
        {
            // One instance behind both interfaces, so a saved settings item and the cached one are
            // the same object's state.
            services.AddSingleton<ICacheService>(cacheService);
            services.AddSingleton<IConfigFileSaver>(cacheService);
            services.AddSingleton<IInstrumentDiskSpaceService, InstrumentDiskSpaceService>();
            services.AddSingleton<IEnvironmentVariableProvider, EnvironmentVariableProvider>();
            services.AddCswLogging();

            services.AddMemoryCache();
            // Handlers found in this assembly are registered by MediatR, apart from the two types
            // the evaluator excludes.
            services.AddMediatR(cfg =>
            {
                cfg.RegisterServicesFromAssembly(typeof(Program).Assembly);
                // ConfigureFlashEntitiesServices registers this handler itself, as one singleton; the plate info hub
                // (it subscribes to the task sequencer when made) handles the run step changes as the one singleton too.
                cfg.TypeEvaluator = type => type != typeof(ImageCapturedHandler) && type != typeof(FlashPlateInfoDataEventHub);
            });
            // The run step notification handler resolves to the hub singleton itself; the cast
            // throws if IFlashPlateInfoDataEventHub is registered with another type.
            services.AddSingleton<INotificationHandler<RunStepStateChangedMessage<RunStepStateChangedData>>>(sp =>
                (FlashPlateInfoDataEventHub)sp.GetRequiredService<IFlashPlateInfoDataEventHub>());
            services.AddSingleton<IMessageBus, MessageBus>();
            services.AddSingleton<IJsonConverter, JsonNetSerializer>();
            services.ConfigureFlashEntitiesServices();

            // The controllers are in this assembly, also when another one (a test host) is the entry assembly.
            services.AddControllers().AddApplicationPart(typeof(Program).Assembly).AddNewtonsoftJson();
            // The contract resolver is applied to SignalR payloads only; controllers use the
            // default Newtonsoft settings.
            services.AddSignalR().AddNewtonsoftJsonProtocol(options =>
                options.PayloadSerializerSettings.ContractResolver = new SignalRContractResolver());
            services.AddSingleton<ISignalRMessageSender, SignalRMessageSender>();
            services.AddSingleton<ISignalRConnectionVerifier, SignalRConnectionVerifier>();
            services.AddSingleton<ISignalRWebSocketRegistrations, SignalRWebSocketRegistration>();

            services.AddSingleton<ILoggedUserService, LoggedUserService>();
            services.AddSingleton<ISoftwareSuiteConfiguration, SoftwareSuiteConfiguration>();
            services.AddTransient<ISuiteConfigurationService, SuiteConfigurationService>();
            services.AddSuiteConnector();
            services.AddSuiteConnectionTesting();
            services.AddSuiteSynchronization();
            services.AddLabwareFiles();
            services.AddSingleton<IRemovableDiskService, RemovableDiskService>();
            services.AddSingleton<IJournalLogsService, JournalLogsService>();
            services.AddSupportPackages();
            services.AddSoftwareUpdate();
            services.AddSingleton<IRebootingService, RebootingService>();
            services.AddHostedService<SuiteConnectionSustainerWorker>();
            services.AddHostedService<SuiteSynchronizerWorker>();
            services.AddSingleton<IHardcodedUsersProvider, HardcodedUsersProvider>();
            services.ConfigureNorvoLioServices();
            services.AddDeviceAdapters();
            // The instrument built from the shipped settings, its initializers and the start's initializer
            // and finalizer (Start).
            services.AddInstrument();
            services.ConfigureFlashModuleThermocyclerServices();
            services.AddApplicationLifecycleHandlers();
            // Plate processing: the operator and its commands, the task sequencer, autofocus and imaging positions.
            services.AddAutoFocus();
            services.AddSingleton<IImagingHandPositionService, ImagingHandPositionService>();
            services.AddSingleton<IPlateProgressService, PlateProgressService>();
            services.AddPlateProcessingFeature();
            services.ConfigureFlashOperatorServices();
            services.AddHostedService<Flash.Features.Business.Maintenance.Common.Maintenance.BackgroundWorkers.HandHomingWorker>();
            // The instrument's status for the UI (InstrumentController).
            services.AddSingleton<IFlashDeviceInfoCreator, FlashDeviceInfoCreator>();
            services.AddSingleton<ISystemSettingsReader, SystemSettingsReader>();
            services.AddSingleton<INetworkService, NetworkService>();
            // Lab automation: Suite's robot commands, the heartbeat and the booking endpoint; ApplicationInitializer starts its workers.
            services.AddLabAutomation();
            services.AddSingleton<IErrorClearingService, ErrorClearingService>();
            services.AddSingleton<IErrorClearingProgressNotifier, ErrorClearingProgressNotifier>();
            services.AddSingleton<IErrorClearingRequestHandler, ErrorClearingRequestHandler>();
            // The simulated updater reports success with 0 and records nothing; both firmware
            // interfaces resolve to this one instance.
            services.AddSingleton<SimulatedFirmwareUpdater>();
            services.AddSingleton<IFirmwareUpdater>(sp => sp.GetRequiredService<SimulatedFirmwareUpdater>());
            services.AddSingleton<IFirmwareUpdateInfoService>(sp => sp.GetRequiredService<SimulatedFirmwareUpdater>());
            services.AddSingleton<ITemporaryDataCleanerWorker, TemporaryDataCleanerWorker>();
            services.AddSingleton<IModulesDebugInfosDumper, ModulesDebugInfosDumper>();
            services.AddSingleton<IBackupService, BackupService>();
            services.AddSingleton<IImageTransferManager, ImageTransferManager>();
            services.AddSingleton<IResourcesAvailabilityChecker, ResourcesAvailabilityChecker>();
            services.AddSingleton<IFlashErrorNotification, FlashErrorNotification>();

            // The plate store: plate infos by drawer slot (kept here and told to the UI) and the barcodes tracker.
            services.AddSingleton<FlashPlateInfoStore>();
            services.AddSingleton<IFlashPlateInfoRepository>(sp => sp.GetRequiredService<FlashPlateInfoStore>());
            services.AddSingleton<IFlashPlateUpdateNotifier>(sp => sp.GetRequiredService<FlashPlateInfoStore>());
            // The tracker is built at first use with every module the hardware info lists, so
            // IHardwareInfo must be resolvable by then.
            services.AddSingleton<IBarcodesTracker>(sp => new BarcodesTracker(sp.GetRequiredService<IHardwareInfo>().AllModules));
            // Scoped: a new instance per request or per created scope.
            services.AddScoped<IPlatePermissionInfoService, PlatePermissionInfoService>();
            // Plate creating and linking with Suite: SuiteController and the plate processing's linking.
            services.AddSingleton<IPlateSuiteService, PlateSuiteService>();
            services.AddScoped<IPlateService, PlateService>();
            // The run queue (ScheduleController) over the one task sequencer.
            services.AddSingleton<IPlateScheduleService, PlateScheduleService>();
            services.AddSingleton<IAuditTrailService, AuditTrailService>();
            services.AddMaintenanceAndCyclerCalibration();
            services.AddPrimerRollerMaintenance();
            services.AddServicingAndHandCalibration();

            // Before AddJwtBearer: the authority must be set when JwtBearer's own post-configuration reads it.
            services.AddSingleton<IPostConfigureOptions<JwtBearerOptions>, JwtBearerOptionsPostConfiguration>();
            // A token issued by LocalTokenService goes to scheme-local, any other to NorvoLio.
            services.AddAuthentication(SchemeSelector)
                .AddPolicyScheme(SchemeSelector, null, options =>
                    options.ForwardDefaultSelector = context => IsLocalToken(context) ? SchemeLocal : SchemeNorvoLio)
                .AddJwtBearer(SchemeNorvoLio)
                .AddJwtBearer(SchemeLocal);
            // Policies are checked by NorvoLioPermissionHandler, registered as an authorization
            // handler next to the built-in ones.
            services.AddAuthorization();
            services.AddSingleton<IAuthorizationHandler, NorvoLioPermissionHandler>();
        }

        /// <summary>
        /// Database migration and configuration happen here, before any middleware is added, so no
        /// request can reach an unmigrated database.
        /// </summary>
        private static void ConfigurePipeline(WebApplication app)
        {
            // A scope is created because the migrator and configurator are resolved as scoped
            // services; blocking on them keeps CreateApplication synchronous.
            using (IServiceScope scope = app.Services.CreateScope())
            {
                // Migration runs before configuration, which works on the migrated schema.
                scope.ServiceProvider.GetRequiredService<IDatabaseMigrator>().MigrateAsync().GetAwaiter().GetResult();
                scope.ServiceProvider.GetRequiredService<IDatabaseConfigurator>().ConfigureAsync().GetAwaiter().GetResult();
            }

            // Middleware runs in the order added: logging wraps everything after it and error
            // handling sees exceptions from all later steps.
            app.UseMiddleware<LoggingMiddleware>();
            app.UseMiddleware<ResponseHeadersMiddleware>();
            app.UseMiddleware<ErrorHandlingMiddleware>();

            app.UseStaticDirectory(app.Environment, "wwwroot", string.Empty);
            app.UseStaticDirectory(app.Environment, "static", "/static");
            app.UseStaticDirectory(app.Environment, "_configs", "/_configs");

            // Routing comes before authentication and authorization so they can see the matched
            // endpoint and its metadata.
            app.UseRouting();
            app.UseAuthentication();
            // Runs with the user already authenticated but before authorization decides on access.
            app.UseMiddleware<SecurityMiddleware>();
            app.UseAuthorization();

            app.MapControllers();
            app.MapHub<FlashHub>(HubRoute);
            // Also serves the hub at HubRoute; the SignalR WebSocket registrations are set up once
            // the routes are mapped.
            app.PrintApplicationInfo();

            app.Services.GetRequiredService<ISignalRWebSocketRegistrations>().Register();

            ICSWLogger logger = app.Services.GetRequiredService<ICSWLogger>();
            // The handler only logs; it does not cancel the signal, so the default SIGTERM
            // handling stops the host.
            _sigTermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM,
                _ => logger.LogInfoForLogAnalyzer("Received unix signal (SIGTERM), stopping application service"));
        }

        /// <summary>
        /// Decides the scheme for a request, e.g. "Bearer &lt;jwt with iss=local&gt;" returns true
        /// and goes to scheme-local, while a missing header or "Basic ..." returns false and goes
        /// to scheme-norvolio.
        /// </summary>
        private static bool IsLocalToken(HttpContext context)
        {
            string authorization = context.Request.Headers[HeaderNames.Authorization];
            const string bearer = "Bearer ";
            // The scheme word is matched without regard to case, so "bearer " is accepted as well.
            if (authorization == null || !authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var handler = new JwtSecurityTokenHandler();
            // The token is the text after "Bearer " with surrounding spaces removed.
            string token = authorization[bearer.Length..].Trim();
            try
            {
                // CanReadToken returns false for text that is not in JWT form; the token's
                // signature is not checked here, only its issuer, and the chosen scheme validates
                // it.
                return handler.CanReadToken(token) && handler.ReadJwtToken(token).Issuer == LocalIssuer;
            }
            catch (ArgumentException)
            {
                // not a token at all: scheme-norvolio refuses it as any other invalid token (401)
                return false;
            }
        }
    }
}
