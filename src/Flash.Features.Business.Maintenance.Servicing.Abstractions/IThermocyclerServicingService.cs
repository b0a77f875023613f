using System.Threading.Tasks;
using Flash.Common.ServiceResponse;

namespace Flash.Features.Business.Maintenance.Servicing.Abstractions
{
    /// <summary>
    /// Servicing of a thermocycler with a plate: the plate is stored in the cycler, heated there, and returned.
    /// </summary>
    public interface IThermocyclerServicingService
    {
        Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName);

        Task<ServiceResponseCode> ReturnPlateFromCyclerAsync(string moduleName);

        /// <summary>
        /// Heats the plate to the target temperature (deg C) at the ramping speed (deg C/s) and holds it for the
        /// duration (s).
        /// </summary>
        ServiceResponseCode Heat(string moduleName, float targetTemperature, float rampingSpeed, int duration);

        ServiceResponseCode CancelHeat(string moduleName);

        bool IsHeating(string moduleName);

        /// <summary>
        /// The cycler that holds the servicing plate, or null.
        /// </summary>
        string GetSelectedModuleName(string moduleName);

        string GetSelectedPlateBarcode(string moduleName);
    }
}
