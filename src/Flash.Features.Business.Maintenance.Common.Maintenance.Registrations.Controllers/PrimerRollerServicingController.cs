/*
 * Exposes three primer-roller servicing steps for users with the Maintenance permission: moving a
 * plate into the primer by barcode, running prime filling by an identifier, and returning the
 * plate by barcode. Moving a plate in goes through the general service operator, while the other
 * two steps go through the primer-roller servicing service. Each endpoint passes its route value
 * unchanged to one call, wrapped in the base class's Execute.
 */
using Flash.Common.ControllerBase;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Norvolio.Attributes;
using Flash.DataModel.Norvolio.Enums.Permissions;
using Flash.Features.Business.Maintenance.Servicing.Abstractions;
using Microsoft.AspNetCore.Mvc;
using Talbetra.Flash.Common.Logger;

namespace Flash.Features.Business.Maintenance.Common.Maintenance.Registrations.Controllers
{
    [Route("api/servicing/primer-roller")]
    [ApiController]
    [NorvoLioAuthorization(NorvoLioPermission.Maintenance)]
    public class PrimerRollerServicingController : Flash.Common.ControllerBase.ControllerBase
    {

        private readonly IPrimerRollerServicingService _primeServicing;
        private readonly IServiceOperator _serviceOperator;

        public PrimerRollerServicingController(IPrimerRollerServicingService primeServicing, ICSWLogger logger, IServiceOperator serviceOperator) :
            base(logger)
        {
            _primeServicing = primeServicing;
            _serviceOperator = serviceOperator;
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("store/{barcode}")]
        public ServiceResponse<bool> MovePlateToPrimer(string barcode)
        {
            // Unlike the run and return endpoints, this goes through the general operator rather
            // than the primer-roller service.
            return Execute(() => _serviceOperator.MovePlateToPrimer(barcode));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("run/{uuid}")]
        public ServiceResponse<bool> PrimeFilling(string uuid)
        {
            // Takes a uuid rather than a barcode, so callers must send the identifier this service
            // expects, not the plate barcode.
            return Execute(() => _primeServicing.PrimeFilling(uuid));
        }

        [ProducesResponseType(typeof(ServiceResponse<bool>), 200)]
        [HttpPost("return/{barcode}")]
        public ServiceResponse<bool> ReturnPlateFromPrimer(string barcode)
        {
            return Execute(() => _primeServicing.ReturnPlateFromPrimer(barcode));
        }
    }
}
