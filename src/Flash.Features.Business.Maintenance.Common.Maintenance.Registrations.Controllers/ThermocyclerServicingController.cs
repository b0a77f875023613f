/*
 * Exposes thermocycler servicing for users with the Maintenance permission. It covers heating
 * control, selection and heating queries, copying thermocycling logs to disk, and moving a plate
 * into and out of a cycler. The heating and info endpoints always target the module named
 * "Thermocycler0", whatever module the plate endpoints were given. Plate storage goes through the
 * service operator, return and heating through the thermocycler servicing service, and log backup
 * through the concrete ServicingService class.
 */
using Flash.Common.ControllerBase;
using Flash.Common.ServiceResponse;
using Flash.DataModel.MechanicalTeaching;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.DataModel.Service;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Flash.Features.Business.Maintenance.Servicing.Core;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Controllers
{
    [Route("api/servicing/cycler")]
    [ApiController]
    [NorvoLioAuthorization(NorvoLioPermission.Maintenance)]
    public class ThermocyclerServicingController : Flash.Common.ControllerBase.ControllerBase
    {
        private readonly IThermocyclerServicingService _thermocyclerServicing;
        private readonly IServiceOperator _serviceOperator;
        /// <summary>
        /// Injected as the concrete class rather than an interface, so the container must register
        /// ServicingService itself.
        /// </summary>
        private readonly ServicingService _servicingService;
        
        public ThermocyclerServicingController(IThermocyclerServicingService thermocyclerServicing, ServicingService servicingService,
            IServiceOperator serviceOperator, ICSWLogger logger) : base(logger)
        {
            _thermocyclerServicing = thermocyclerServicing;
            _servicingService = servicingService;
            _serviceOperator = serviceOperator;
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("heating/cancel")]
        public ServiceResponse<bool> CyclerServicingCancelHeat()
        {
            // The module name is fixed here and in the other heating and info endpoints, so they
            // act on "Thermocycler0" even after a plate was stored in another module.
            return Execute(() => _thermocyclerServicing.CancelHeat("Thermocycler0"));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("heating/backup-logs")]
        public ServiceResponse<bool> CyclerServicingCopyToDisk(CyclerSingleThermocyclingData data)
        {
            // The request body is handed straight to the disk copy; no module name is involved.
            return Execute(() => _servicingService.CopySingleThermocyclingToDisk(data));
        }

        [ProducesResponseType(typeof(ServiceResponse<string>), 200)]
        [HttpGet("info/module")]
        public ServiceResponse<string> CyclerServicingGetSelectedModuleName()
        {
            // Asks the "Thermocycler0" entry which module is selected, so the answer may name a
            // module other than the one queried.
            return Execute(() => _thermocyclerServicing.GetSelectedModuleName("Thermocycler0"));
        }

        [ProducesResponseType(typeof(ServiceResponse<string>), 200)]
        [HttpGet("info/plate")]
        public ServiceResponse<string> CyclerServicingGetSelectedPlateBarcode()
        {
            return Execute(() => _thermocyclerServicing.GetSelectedPlateBarcode("Thermocycler0"));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("heating/start")]
        public ServiceResponse<bool> CyclerServicingHeat(CyclerHeatData data)
        {
            // Temperature, ramping speed and duration come from the body in that order and are
            // passed unchanged. Units and ranges are left to the servicing service.
            return Execute(() => _thermocyclerServicing.Heat("Thermocycler0",
                data.TargetTemperature, data.RampingSpeed, data.Duration));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpGet("heating/info")]
        public ServiceResponse<bool> CyclerServicingIsHeating()
        {
            // Reports only whether heating is active; the data flag carries the answer.
            return Execute(() => _thermocyclerServicing.IsHeating("Thermocycler0"));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("store")]
        public async Task<ServiceResponse<bool>> CyclerServicingMovePlate(MoveCartridgeToCyclerParam param)
        {
            // Module name comes from the body here, unlike the heating endpoints.
            return await ExecuteAsync(() => _serviceOperator.MovePlateToCyclerAsync(param.Barcode, param.ModuleName));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("return/{moduleName}")]
        public async Task<ServiceResponse<bool>> CyclerServicingReturnPlate(string moduleName)
        {
            // Return takes its module from the route, so it should name the module the plate was
            // stored in.
            return await ExecuteAsync(() => _thermocyclerServicing.ReturnPlateFromCyclerAsync(moduleName));
        }
    }
}
