/*
 * Declares the manual service actions behind one interface. They cover running a named module
 * sequence, gripping, ungripping and homing the arm, changing filters, driving and homing drawers,
 * and clamping modules. They also cover moving the hand, scanning barcodes, and moving plates to
 * the primer, cycler and imager. Most calls block and return a ServiceResponseCode, while
 * gripping, clamping and the move to a cycler return tasks.
 */
using System.Threading.Tasks;
using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Microplate;
using Flash.DataModel.Service;

namespace Flash.Features.Business.Maintenance.Servicing.Abstractions
{
    /// <summary>
    /// What a service engineer does by hand: each action first clears the errors of the modules it uses and homes them.
    /// </summary>
    public interface IServiceOperator
    {
        ServiceResponseCode RunSequence(string moduleName, string sequenceName);

        Task<ServiceResponseCode> GripArmAsync();

        Task<ServiceResponseCode> UnGripArmAsync();

        ServiceResponseCode HomeArm();

        ServiceResponseCode ChangeFilters(string ledFilter, string cameraFilter);

        ServiceResponseCode EjectRetractDrawer(string moduleName);

        ServiceResponseCode HomeDrawer(string moduleName);

        Task<ServiceResponseCode> ClampModuleAsync(string moduleName);

        Task<ServiceResponseCode> UnClampModuleAsync(string moduleName);

        ServiceResponseCode MoveHand(Coordinates position, bool sequentialAxisMove);

        /// <summary>
        /// Unlike ScanAll, this returns the barcodes read and not a response code.
        /// </summary>
        string[] ScanBarcodes();

        ServiceResponseCode ScanAll();

        ServiceResponseCode MovePlateToPrimer(string barcode);

        Task<ServiceResponseCode> MovePlateToCyclerAsync(string barcode, string moduleName);

        ServiceResponseCode MovePlateToImager(string barcode);

        ServiceResponseCode ReturnPlateFromImager(string barcode);

        ServiceResponseCode SingleCapture(ImagerSingleCaptureData imagerSingleCaptureData);

        /// <summary>
        /// This overload returns a Position3D and not a response code, unlike the Coordinates
        /// overload above.
        /// </summary>
        Position3D MoveHand(MicroplatePos microplatePos);
    }
}
