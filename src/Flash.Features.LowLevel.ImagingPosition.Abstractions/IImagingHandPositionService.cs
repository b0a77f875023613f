using Flash.Common.Coordinate;

namespace Flash.Features.LowLevel.ImagingPosition.Abstractions
{
    /// <summary>
    /// Where the hand must hold the plate for the camera to see a point of the plate.
    /// </summary>
    public interface IImagingHandPositionService
    {
        /// <param name="positionAtPlate">the point in the plate's own coordinates (mm)</param>
        /// <param name="saveMatrix">log the plate-to-hand transformation (first target of a run)</param>
        Position3D GetImagingPos(Position3D positionAtPlate, bool saveMatrix);
    }
}
