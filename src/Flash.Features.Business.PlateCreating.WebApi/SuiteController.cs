/*
 * Serves HTTP endpoints under api/Suite for creating, uploading, editing and linking plates, and
 * for looking up suite plates, plate types and priming profiles. Write actions reject a null body
 * with a ServiceException, look up the local plate record by barcode when needed, and hand the
 * work to the plate service. Read actions combine plate API results with local microplate
 * references, the cached calibration config and the caller's claims. Failures when fetching from
 * the plate API become response codes rather than exceptions. No per-request state is kept in
 * fields; the actions read injected services and the current HttpContext user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Flash.Common;
using Flash.Common.ServiceResponse;
using Flash.Configuration;
using Flash.Connectors.SuiteConnector.Abstractions.Api.Plate;
using Flash.DataModel.Microplate;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Suite;
using Flash.Features.Business.PlateProcessing.Abstractions.TaskSequencer;
using Flash.Features.LowLevel.PlateOwnership.Abstractions;
using Flash.Storages.Cache.Abstractions;
using Flash.Storages.MicroplateStore.Abstractions;
using Flash.Storages.PlateStore.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;
using Flash.Features.Business.PlateCreating.Abstractions;
using Flash.Common.Services.HardwareInfo.Abstractions;

namespace Flash.Features.Business.PlateCreating.WebApi
{
    [ApiController]
    [Route("api/[controller]")]
    public sealed class SuiteController : Controller
    {
        private readonly IMicroplateReferenceRepository _microPlateReferenceRepository;
        private readonly IFlashPlateInfoRepository _flashPlateInfoRepository;
        private readonly ICSWLogger _logger;
        private readonly IPlateSuiteService _plateSuiteService;
        private readonly IPlateApiService _plateApiService;
        /// <summary>
        /// Used only by RetryGetPlate, to find a plate it holds by barcode.
        /// </summary>
        private readonly ITaskSequencer _taskSequencer;
        private readonly ICacheService _cacheService;
        private readonly IPlateService _plateService;
        private readonly IHardwareInfo _hardwareInfo;

        public SuiteController(ITaskSequencer taskSequencer,
            IFlashPlateInfoRepository flashPlateInfoRepository,
            IPlateApiService plateApiService,
            IMicroplateReferenceRepository microplateReferenceRepository,
            IPlateService plateService,
            ICacheService cacheService,
            ICSWLogger logger, IPlateSuiteService plateSuiteService)
        {
            _microPlateReferenceRepository = microplateReferenceRepository;
            _flashPlateInfoRepository = flashPlateInfoRepository;
            _logger = logger;
            _plateSuiteService = plateSuiteService;
            _plateApiService = plateApiService;
            _taskSequencer = taskSequencer;
            _plateService = plateService;
            _cacheService = cacheService;
        }

        [HttpPost("plates/create")]
        [ NorvoLioAuthorization(NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public async Task<ServiceResponse<string>> CreatePlate(FlashPlateInfo flashPlateInfo)
        {
            if (flashPlateInfo == null)
            {
                _logger.LogError($"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
                throw new ServiceException(ServiceResponseCode.ValidationMinimumLength, $"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
            }
            // May be null when no local record has this barcode; the plate service receives that
            // null as the old plate.
            var oldPlate = _flashPlateInfoRepository.GetPlateInfoByBarcode(flashPlateInfo.Barcode);
            return await _plateService.CreatePlateAsync(flashPlateInfo, oldPlate);
        }
        
        [HttpPost("plates/upload")]
        [ NorvoLioAuthorization(NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public async Task<ServiceResponse<string>> CreateSuitePlate(FlashPlateInfo flashPlateInfo)
        {
            if (flashPlateInfo == null)
            {
                _logger.LogError($"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
                throw new ServiceException(ServiceResponseCode.ValidationMinimumLength, $"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
            }
            // Upload never looks up a local record and always passes null as the old plate, unlike
            // CreatePlate.
            return await _plateService.CreatePlateAsync(flashPlateInfo, null);
        }
        
        [HttpPost("plates/edit")]
        [NorvoLioAuthorization(NorvoLioPermission.RW_LOAD_PLATE, NorvoLioPermission.RW_EDIT_PLATE_INFO)]
        [OwnershipAuthorization(Permission = NorvoLioPermission.RW_EDIT_PLATE_INFO)]
        public async Task<ServiceResponse<string>> EditPlate([OwnershipSource] FlashPlateInfo flashPlateInfo)
        {
            if (flashPlateInfo == null)
            {
                _logger.LogError($"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
                throw new ServiceException(ServiceResponseCode.ValidationMinimumLength, $"Request body cannot be null {ServiceResponseCode.ValidationMinimumLength}");
            }

            var oldPlate = _flashPlateInfoRepository.GetPlateInfoByBarcode(flashPlateInfo.Barcode);
            // Editing requires an existing local record, so an unknown barcode throws instead of
            // reaching the plate service.
            if (oldPlate == null)
            {
                _logger.LogError($"Plate not found in instrument {ServiceResponseCode.ValidationMinimumLength}");
                throw new ServiceException(ServiceResponseCode.ValidationMinimumLength, $"Plate not found in instrument {ServiceResponseCode.ValidationMinimumLength}");
            }
            return await _plateService.EditPlateAsync(flashPlateInfo, oldPlate);
        }
        
        [HttpGet("plates/{barcode}")]
        [NorvoLioAuthorization(NorvoLioPermission.R_LINK_SUITE_PLATE, NorvoLioPermission.R_LINK_SPECIFIC_SUITE_PLATE_ONLY, NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public async Task<ServiceResponse<IEnumerable<FlashPlateInfo>>> GetAvailablePlatesOnSuite(string barcode)
        {
            _logger.LogDebug("Calling GetSpecificPlatesOnSuite.");
            
            // Only plates with status DEFINED are requested from the plate API.
            var onlyDefinedPlates = new  PlateQueryParameter()
            {
                Status = "DEFINED",
            };
            try
            {
                var plateInfos = await _plateApiService.GetPlatesAsync(onlyDefinedPlates);
                
                // The local microplate reference decides the plate type; with no reference for
                // this barcode, plateType is null and the filter compares each plate type against
                // null.
                var plateType = _microPlateReferenceRepository.GetFirstOrNull(barcode)?.PlateType;
                // Both filters here are deferred LINQ queries that run when the response data is
                // enumerated, which happens after this try block has returned.
                var plateInfosWithCorrectPlateType = plateInfos.Where(x =>  x.PlateType.Equals(plateType));
                
                // Compares each claim value with the enum member name as a string. A caller with
                // R_LINK_SUITE_PLATE gets every matching plate; any other caller gets only plates
                // that list an owner whose Name equals their identity name.
                var canLinkAllPlates = HttpContext.User.Claims.Any(x => x.Value == NorvoLioPermission.R_LINK_SUITE_PLATE.ToString());
                return canLinkAllPlates
                    ? new ServiceResponse<IEnumerable<FlashPlateInfo>>(ServiceResponseCode.None, plateInfosWithCorrectPlateType)
                    : new ServiceResponse<IEnumerable<FlashPlateInfo>>(ServiceResponseCode.None,
                        plateInfosWithCorrectPlateType.Where(plateInfo => plateInfo.PlateOwners.Any(plateOwner => plateOwner.Name == HttpContext.User.Identity!.Name)));
            }
            catch (Exception)
            {
                // Any exception from the fetch or the reference lookup is reported as
                // SuiteConnectionLost with null data.
                return new ServiceResponse<IEnumerable<FlashPlateInfo>>(ServiceResponseCode.SuiteConnectionLost, null);
            }
        }
        
        [HttpGet("plate-types")]
        [NorvoLioAuthorization(NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public ServiceResponse<IEnumerable<IMicroplateReference>> GetAvailablePlateTypesOnSuite()
        {
            _logger.LogDebug("Calling GetSuitePlateTypes.");
            
            // The cached calibration entries supply the plate types to exclude. For example,
            // values {"A"} against references of types A and B return only B.
            var calibrationPlateInfo = _cacheService.GetConfigCacheItem<CalibrationPlateTypeConfigJson>(ConfigCacheKey.Calibration);
            var calibrationPlateTypes = calibrationPlateInfo.Select(x => x.Value).ToList();
            var allMicroplateReferences = _microPlateReferenceRepository.GetAll();
            var microplateRefNoCalbrationPlateType = allMicroplateReferences
                .Where(x => !calibrationPlateTypes.Contains(x.PlateType)).ToList();
            return new ServiceResponse<IEnumerable<IMicroplateReference>>(ServiceResponseCode.None, microplateRefNoCalbrationPlateType);
        }
        
        [HttpGet("profiles/prime-roll/{barcode}")]
        [NorvoLioAuthorization(NorvoLioPermission.RW_PLATE_UPLOAD, NorvoLioPermission.RW_CREATE_NEW_PLATE, NorvoLioPermission.RW_LOAD_PLATE, NorvoLioPermission.RW_PLATE_RELOAD)]
        public ServiceResponse<IEnumerable<VelocityProfile>?> GetPrimingProfiles(string barcode)
        {
            var microplateReference = _microPlateReferenceRepository.GetFirstOrNull(barcode);
            // Returns NoPlateMicroplateReference when there is no reference for the barcode or its
            // VelocityProfiles is null; in both cases the data is null.
            var responseCode = microplateReference?.VelocityProfiles is null
                ? ServiceResponseCode.NoPlateMicroplateReference
                : ServiceResponseCode.None;
            return new ServiceResponse<IEnumerable<VelocityProfile>?>(responseCode, microplateReference?.VelocityProfiles);
        }
        
        [HttpPost("plates/link")]
        [NorvoLioAuthorization(NorvoLioPermission.R_LINK_SUITE_PLATE, NorvoLioPermission.R_LINK_SPECIFIC_SUITE_PLATE_ONLY, NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public async Task<ServiceResponse<bool>> PickPlateToBeLoadedFromSuite(PlateInfoRequest plateInfo)
        {
            // Validation, ownership and linking are handled entirely by the plate service.
            return await _plateService.LinkPlateAsync(plateInfo);
        }

        [HttpGet("plates/retry/{barcode}")]
        [NorvoLioAuthorization(NorvoLioPermission.RW_PLATE_UPLOAD, NorvoLioPermission.RW_PLATE_RELOAD)]
        public async Task<ServiceResponse<bool>> RetryGetPlate(string barcode)
        {
            _logger.LogDebug("Calling RetryGetPlate " + barcode);
            var plate = _taskSequencer.GetPlate(barcode);
            // A missing plate is not an error code: the response is None with false.
            if (plate == null)
            {
                _logger.LogWarn("Plate with barcode " + barcode+ " cannot be found.");
                return new ServiceResponse<bool>(ServiceResponseCode.None, false);
            }

            await _plateSuiteService.TryLinkPlateToSuite(plate);
            
            // The outcome is read from the plate's ErrorStatus after the link attempt. Only
            // SuiteConnectionLost and DBWriteExceptionFileNotFound count as failure, so any other
            // status, including other error codes, yields true.
            bool result = plate.ErrorStatus != ServiceResponseCode.SuiteConnectionLost && 
                          plate.ErrorStatus != ServiceResponseCode.DBWriteExceptionFileNotFound;
            _logger.LogDebug($"Result of retry plate {barcode}: {result}, plate status:{plate.ErrorStatus}.");

            // The response code is always None here; success or failure is carried only in the
            // bool.
            return new ServiceResponse<bool>(ServiceResponseCode.None, result);
        }

        [HttpPost("plate-ext/validatebarcode")]
        [Consumes("application/x-www-form-urlencoded")]
        [NorvoLioAuthorization(NorvoLioPermission.RW_CREATE_NEW_PLATE)]
        public async Task<ServiceResponse<bool>> ValidateExternalPlateBarcode([FromForm] IFormCollection form)
        {
            // The barcode arrives as the first form key, not as a value; for a body "ABC123" the
            // key is "ABC123". An empty form yields no key and is treated as valid.
            var barcode = form.Keys.FirstOrDefault();
            if (string.IsNullOrEmpty(barcode))
            {
                return new ServiceResponse<bool>(ServiceResponseCode.None, true);
            }
            _logger.LogDebug("Calling GetSuitePlateByBarcode.");
            var param = new PlateQueryParameter() { Barcode = barcode };
            FlashPlateInfo? plate;
            try
            {
                var flashPlates = await _plateApiService.GetPlatesAsync(param);
                // No matching suite plate leaves plate null, meaning the barcode is free to use.
                plate = flashPlates.FirstOrDefault();
            }
            catch (Exception e)
            {
                // A substitute plate records the error so it is reported through the same non-null
                // branch below. Generic failures keep ValidationMinimumLength;
                // HttpRequestException switches it to SuiteConnectionLost.
                plate = new FlashPlateInfo { ErrorStatus = ServiceResponseCode.ValidationMinimumLength };
                
                if (e is HttpRequestException we)
                {
                    _logger.LogError($"GetSuitePlateByBarcode HttpRequestException {we.StatusCode} {e.Message}");
                    plate.ErrorStatus = ServiceResponseCode.SuiteConnectionLost;
                }
                else
                {
                    _logger.LogError($"GetSuitePlateByBarcode generic exception {ServiceResponseCode.ValidationMinimumLength} {e.Message}");
                }
            }

            // A non-null plate, real or substitute, always gives false. Both branches of the inner
            // condition give plate.ErrorStatus, so an existing suite plate returns None and false,
            // while a failed HTTP call returns SuiteConnectionLost and false.
            return plate == null
                ? new ServiceResponse<bool>(ServiceResponseCode.None, true)
                : new ServiceResponse<bool>(plate.ErrorStatus == ServiceResponseCode.None ? ServiceResponseCode.None : plate.ErrorStatus, false);
        }
    }
}
