using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.Maintenance.Servicing.Abstractions
{
    /// <summary>
    /// Servicing of the primer/roller with a plate: store it from its drawer slot, prime it, return it.
    /// </summary>
    public interface IPrimerRollerServicingService
    {
        ServiceResponseCode MovePlateToPrimer(string barcode);

        /// <summary>
        /// Primes and rolls the plate in the primer with its plate type's velocity profile <paramref name="uuid"/>.
        /// </summary>
        ServiceResponseCode PrimeFilling(string uuid);

        ServiceResponseCode ReturnPlateFromPrimer(string barcode);
    }
}
