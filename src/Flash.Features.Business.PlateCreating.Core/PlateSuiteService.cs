/*
 * Connects the instrument's plates with the Suite plate API. Plates are serialized to JSON with
 * the logged-in user name and posted, barcodes are pushed, lock requests depend on the last queued
 * synchronization activity, and plates are looked up by barcode. Most connection failures become
 * ServiceResponseCode values, either on the plate or in a returned tuple, rather than being
 * rethrown. TryLinkPlateToSuite runs one call at a time through a static semaphore; inside it, it
 * reads plate info in a fresh DI scope, then publishes an LED request and notifies listeners of
 * the update.
 */
using Flash.DataModel.Database.Enums;
using Flash.DataModel.Plates;
using Flash.DataModel.Suite;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Connectors.SuiteConnector.Abstractions.Api;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.Infrastructure.Messaging.Abstractions;
using Flash.Utils.Serialization.Json;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.Common.Services.LoggedUser.Abstractions;
using Flash.Storages.Entities.Bridges;
using Talbetra.Flash.Common.Logger;
using Flash.Common.ServiceResponse;
using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.Common.Configuration;
using Flash.Configuration.Extensions;
using Flash.Connectors.SuiteConnector.Abstractions.Dtos.Exceptions;
using Flash.DataModel.RunSteps;
using Flash.Features.Business.HumanMachineInterfaces.Abstractions.LED.Bus;
using Flash.Storages.PlateStore.Abstractions;
using Flash.Features.LowLevel.SuiteConnectionTesting.Abstractions;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

/*---------------------------------------------------------------------------*
| Definitions                                                               |
*---------------------------------------------------------------------------*/

namespace Flash.Features.Business.PlateCreating.Core
{
    public class PlateSuiteService : IPlateSuiteService
    {
        private readonly IMessageBus _messageBus;
        private readonly ILoggedUserService _loggedUserService;
        private readonly IRepositoryBridge _repositoryBridge;
        private readonly IPlateApiService _plateApiService;
        private readonly IServiceScopeFactory _serviceScopeFactory;
        private readonly ICSWLogger _logger;
        private readonly IFlashPlateUpdateNotifier _flashPlateUpdateNotifier;

        /// <summary>
        /// Static, so one permit is shared by every instance in the process. At most one
        /// TryLinkPlateToSuite body runs at a time, whatever lifetime this service is registered
        /// with.
        /// </summary>
        private static readonly SemaphoreSlim semaphoreSlim = new(1, 1);

        /*---------------------------------------------------------------------------*
        | Constructors and Finalizers                                               |
        *---------------------------------------------------------------------------*/

        public PlateSuiteService(IMessageBus messageBus,
            ILoggedUserService loggedUserService,
            IRepositoryBridge repositoryBridge,
            IPlateApiService plateApiService, 
            IServiceScopeFactory serviceScopeFactory, 
            ICSWLogger logger,
            IFlashPlateUpdateNotifier flashPlateUpdateNotifier)
        {
            _messageBus = messageBus;
            _loggedUserService = loggedUserService;
            _repositoryBridge = repositoryBridge;
            _plateApiService = plateApiService;
            _serviceScopeFactory = serviceScopeFactory;
            _logger = logger;
            _flashPlateUpdateNotifier = flashPlateUpdateNotifier;
        }

        /*---------------------------------------------------------------------------*
        | Other Methods                                                             |
        *---------------------------------------------------------------------------*/


        public async Task<FlashPlateInfo> PostPlateAsync(FlashPlateInfo flashPlateInfo)
        {
            try
            {
                var jsonSerializer = new JsonNetSerializer();
                var jsonPlate = jsonSerializer.Serialize(flashPlateInfo);
                
                // The plate travels to Suite as JSON text paired with the current user name, which
                // is passed even when it is null or empty (PostPlate checks it, this method does
                // not).
                var helper = new FlashPlateInfoParamHelper(jsonPlate, _loggedUserService.UserName);
                // On success the object returned by the API is handed back as is, and the input's
                // ErrorStatus is not touched.
                return await _plateApiService.PostPlateAsync(helper);
            }
            catch (InternalServerErrorException e)
            {
                // Error paths report through the caller's object: ErrorStatus is set on the input
                // plate, and that same instance is returned at the end. Exceptions of any other
                // type propagate to the caller.
                flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionPostPlateError;
            }
            //https://learn.microsoft.com/en-us/answers/questions/1016161/httprequestexception-' No connection could be made
            catch (HttpRequestException e)
            {
                // A 400 Bad Request maps to connection-not-available. Any other status maps to the
                // generic post error, including a null StatusCode, which is what
                // HttpRequestException carries when no response arrived.
                if (e.StatusCode == HttpStatusCode.BadRequest)
                {
                    flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionConnectionNotAvailableError;
                }
                else
                {
                    flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionPostPlateError;
                }
            }

            return flashPlateInfo;
        }
        
        public async Task SetPlateBarcodeAsync(FlashPlateInfo flashPlateInfo)
        {
            // Precondition: a missing barcode throws before Suite is contacted, so callers must
            // set Barcode first.
            if(string.IsNullOrEmpty(flashPlateInfo.Barcode))
            {
                throw new ArgumentException($"Plate {flashPlateInfo.Uuid} barcode is empty or null");
            }

            try
            {
                // On success the status returned by the API replaces ErrorStatus, so an earlier
                // error stored on the plate is overwritten.
                flashPlateInfo.ErrorStatus = await _plateApiService.SetPlateBarcodeAsync(flashPlateInfo);
            }
            catch (InternalServerErrorException e)
            {
                flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionPostPlateError;
            }
            //https://learn.microsoft.com/en-us/answers/questions/1016161/httprequestexception-' No connection could be made
            catch (HttpRequestException e)
            {
                // Same mapping as PostPlateAsync: 400 means connection not available, anything
                // else is the generic post error.
                if(e.StatusCode == HttpStatusCode.BadRequest)
                {
                    flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionConnectionNotAvailableError;
                }
                else
                {
                    flashPlateInfo.ErrorStatus = ServiceResponseCode.SuiteConnectionPostPlateError;
                }
            }
        }

        public async Task<FlashPlateInfo> TryGetPlateLockAsync(FlashPlateInfo plateInfo)
        {
            _logger.LogInfo($"Try to lock plate with barcode: {plateInfo.Barcode}, id: {plateInfo.Uuid}.");

            // The last queued lock-related synchronization activity for this plate decides whether
            // a new lock request is sent to Suite.
            var lastQueuedLockRelatedTask = await _repositoryBridge.GetLastQueuedLockRelatedTaskAsync(plateInfo.Uuid);

            switch (lastQueuedLockRelatedTask)
            {
                // When latest activity is pending request, TryGetPlateLockAsync is called and the plate should be locked
                case null:
                case SynchronizationActivityEnum.LockedRequestPending:
                    _logger.LogDebug($"Locking {plateInfo.Barcode}");
                    // The plate returned by the lock call is handed back, not the argument.
                    return await _plateApiService.LockPlateAsync(plateInfo);

                // There is not expended lock scenario, when activity is pending to be synchronized to FLASH (request for the lock was issued)
                case SynchronizationActivityEnum.LockedExpendedRequestPending:
                    _logger.LogDebug($"Locking {plateInfo.Barcode} is not required because there is already lock pending req.");
                    // No request is sent, and the caller gets its own object back unchanged.
                    return plateInfo;
                default:
                    // Any other activity value throws, so a new lock-related enum member must be
                    // handled here.
                    throw new ArgumentException($"Unexpected value: {lastQueuedLockRelatedTask}.");
            }
        }

        /*
         * Zero plate detection.
         * Synchronization with Suite column.
         * Top seal error recognition.
         * Detection whether the plate is processing or not.
         */
        public async Task<(FlashPlateInfo, ServiceResponseCode)> GetPlateInfoFromSuite(string barcode)
        {
            // Stays Success unless the query succeeded and a later check downgrades it; query
            // failures return early with their own code.
            ServiceResponseCode error = ServiceResponseCode.Success;

            // Asks only for plates and results, without parameter lists or run steps, with
            // IsProcessing set to false.
            PlateQueryParameter parameter = new()
            {
                ShowParameterList = false,
                ShowPlates = true,
                ShowResult = true,
                ShowRunSteps = false,
                IsProcessing = false
            };

            IReadOnlyList<FlashPlateInfo> suiteResult;

            // Every failure yields a null plate plus a code. TaskCanceledException, as raised by
            // an HttpClient timeout, is caught before the general Exception handler.
            try
            {
                suiteResult = await _plateApiService.GetPlatesAsync(barcode, parameter);
            }
            catch (TaskCanceledException taskCanceled)
            {
                _logger.LogException($"Suite connection is not available.", taskCanceled);
                return (null, ServiceResponseCode.SuiteConnectionError);
            }
            catch (UnauthorizedAccessException unauthorized)
            {
                _logger.LogException($"Probably wrong password.", unauthorized,
                                     (int)ServiceResponseCode.SuiteConnectionWrongPassword);
                return (null, ServiceResponseCode.SuiteConnectionWrongPassword);
            }
            catch (InternalServerErrorException internalServerError)
            {
                _logger.LogException($"InternalServerError in GetPlates.", internalServerError,
                                     (int)ServiceResponseCode.SuiteConnectionError);
                return (null, ServiceResponseCode.SuiteConnectionError);
            }
            catch (SocketException socketException)
            {
                _logger.LogException($"Exception handled on GetPlateInfoFromSuite method.", socketException,
                                     (int)ServiceResponseCode.SuiteConnectionConnectionNotAvailableError);
                return (null, ServiceResponseCode.SuiteConnectionConnectionNotAvailableError);
            }
            catch (HttpRequestException httpRequest)
            {
                // Logged as a warning with the malformed-request code, while the caller receives
                // the connection-not-available code.
                _logger.LogExceptionAsWarning("SuiteConnection.GetPlateInfoFromSuite.", httpRequest,
                                              (int)ServiceResponseCode.SuiteConnectionMalformedRequest);
                return (null, ServiceResponseCode.SuiteConnectionConnectionNotAvailableError);
            }
            catch (Exception ex)
            {
                _logger.LogException("Exception handled on GetPlateInfoFromSuite method", ex);
                return (null, ServiceResponseCode.SuiteConnectionError);
            }

            // Several plates may come back; the first whose barcode matches ignoring case is used,
            // so a query for "ab12" accepts a plate stored as "AB12".
            var plateInfo = suiteResult.FirstOrDefault(p =>
                p.Barcode.Equals(barcode, StringComparison.OrdinalIgnoreCase));

            if (plateInfo == null)
            {
                // When no plate matches, the result is PlateAlreadyLoaded, and the tuple carries a
                // null plate.
                error = ServiceResponseCode.PlateAlreadyLoaded;
                _logger.LogWarning(error.GetDescription());
            }

            //  top seal recognition is disabled in silent mode
            else if (plateInfo.TopSealState != TopSealState.TopSealOff &&
                     ConfigurationHolder.Configuration.PlateAutomaticSealerEnabled &&
                     !ConfigurationHolder.RuntimeMode.IsSilentModeEnabled)
            {
                // Needs all three conditions: the seal is not off, the automatic sealer is enabled
                // in configuration, and silent mode is off. The plate is still returned alongside
                // this warning code.
                error = ServiceResponseCode.TopSealOnErrorWarning;
                _logger.LogWarning($"{error.GetDescription()} Top Seal On Error warning, Barcode: {plateInfo.Barcode}.");
            }

            // The ! only suppresses the nullable warning. Callers must check the code, because
            // plateInfo is null when no barcode matched.
            return new(plateInfo!, error);
        }

        /*---------------------------------------------------------------------------*
        | PlateController                                                            |
        *---------------------------------------------------------------------------*/
        public async Task PostPlate(FlashPlateInfo flashPlateInfo)
        {
            // Returns nothing, so callers learn neither about a skipped post nor about a failure;
            // both are visible only in the log.
            _logger.LogInfo("PostPlate for barcode:" + flashPlateInfo.Barcode);

            try
            {
                // With no logged-in user the post is skipped without any log entry.
                if (!string.IsNullOrEmpty(_loggedUserService.UserName))
                {
                    var jsonSerializer = new JsonNetSerializer();
                    var jsonPlate = jsonSerializer.Serialize(flashPlateInfo);

                    var helper = new FlashPlateInfoParamHelper(jsonPlate, _loggedUserService.UserName);
                    var postedPlate = await _plateApiService.PostPlateAsync(helper);

                    _logger.LogInfo($"PostPlate done for barcode:{postedPlate.Barcode} errorStatus:{postedPlate.ErrorStatus}");
                }
            }
            catch(Exception e)
            {
                _logger.LogException($"Executing PostPlate() for barcode={flashPlateInfo.Barcode} throw an exception.", e);
            }
        }
        
        public async Task<FlashPlateInfo> TryLinkPlateToSuite(IPlate plate)
        {
            _logger.LogDebug("Getting a lock for plate " + plate.PlateInfo.Barcode + ".");

            // Awaited before the try, so Release in finally only runs after the permit was
            // actually acquired.
            await semaphoreSlim.WaitAsync();
            FlashPlateInfo plateInfo;
            try
            {
                _logger.LogDebug("Acquired the lock for plate " + plate.PlateInfo.Barcode + ".");

                // A fresh scope resolves IPlateService and IHardwareInfo for this call alone. It
                // is disposed when the try block exits, before the semaphore is released.
                using var scope = _serviceScopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IPlateService>();
                var hardwareInfo = scope.ServiceProvider.GetRequiredService<IHardwareInfo>();

                plateInfo = await service.GetPlateInfo(plate);

                //set top seal error
                var defaultTargetModules = hardwareInfo.DrawerModules;
                // The helper compares the plate against the drawer modules as default target
                // modules and may record a top seal error on plateInfo. Here its bool result only
                // drives the log line.
                bool topSealError = PlateAutomaticSealerHelper.SetTopSealErrorIfNeeded(plate, plateInfo, defaultTargetModules);

                if (topSealError)
                {
                    _logger.LogInfo($"Plate [barcode: {plateInfo.Barcode}; uuid: {plateInfo.Uuid}] top seal error set");
                }

                // The LED gets the error of the last dPCR run step, or Success when there are
                // none. For example, steps ending in an error status light up that error.
                var lastTaskStatus = plateInfo.DpcrRunSteps.LastOrDefault()?.ErrorStatus ?? ServiceResponseCode.Success;
                // The LED request and the update notification both target the plate's initial
                // position and run while the semaphore is still held.
                await _messageBus.PublishRequest(new LedEventRequest(plate.InitialPosition, plateInfo.PlateStatus, plateInfo.ErrorStatus, lastTaskStatus));

                await _flashPlateUpdateNotifier.NotifyUpdatePlateAt(plate.InitialPosition.Module.ID, plate.InitialPosition.DrawerSlot, plateInfo);

                _logger.LogDebug("Releasing the lock for " + plateInfo.Barcode + ".");
            }
            finally
            {
                semaphoreSlim.Release();
            }

            // plate.PlateInfo supplies the barcode logged here, while the value returned is the
            // plateInfo read through IPlateService.
            _logger.LogDebug("Lock for " + plate.PlateInfo.Barcode + " was released.");

            return plateInfo;
        }
    }
}
