using System.Collections.Generic;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Modules;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.Maintenance.Servicing.Core
{
    /// <summary>
    /// The module work behind <see cref="IServiceOperator"/>, also used by the error clearing.
    /// </summary>
    public interface IServiceOperatorHelper
    {
        ServiceResponseCode RunSequenceHandler(IModule module, string sequenceName);

        ServiceResponseCode EjectRetractDrawerHandler(string moduleName);

        ServiceResponseCode HomeDrawerHandler(string moduleName);

        ServiceResponseCode MoveHandHandler(Coordinates position, bool sequentialAxisMove);

        string[] ScanBarcodeHandler();

        /// <summary>
        /// Scans every slot of every drawer; the results by drawer name.
        /// </summary>
        ServiceResponseCode ScanAll(out IReadOnlyDictionary<string, IReadOnlyList<ScanBarcodeResult>> scannedBarcodes, bool afterErrorClearing = false);
    }
}
