using Flash.Common.Coordinate;
using Flash.Common.ServiceResponse;
using Flash.DataModel.Microplate;
using Flash.DataModel.Service;

namespace Flash.Features.Business.Maintenance.Calibration.Abstractions
{
    /// <summary>
    /// Imager servicing: filters, a plate brought from its drawer slot to the imager and back, single captures and
    /// hand moves over the plate's wells while it is there.
    /// </summary>
    public interface IImagerCalibrationService
    {
        ServiceResponseCode ChangeFilter(string ledFilter, string cameraFilter);

        ServiceResponseCode MovePlateToImager(string barcode);

        ServiceResponseCode ReturnPlateFromImager(string barcode);

        ServiceResponseCode SingleCapture(ImagerSingleCaptureData imagerSingleCaptureData);

        /// <summary>
        /// Moves the hand holding the plate at the imager so that the camera sees the well; gives the hand's position.
        /// </summary>
        Position3D MoveHand(MicroplatePos microplatePos);
    }
}
