using Flash.Common.Coordinate;
using System.Collections.Generic;

namespace Flash.DataModel.Microplate
{
    /// <summary>
    /// Definition of Microplate type and its dimension.
    /// This interface is combination of metadata and microplate reference
    /// </summary>
    public interface IMicroplateReference : IPlatePrime
    {
        float PlateHeight { get; set; }

        ImagingDirection ImagingDirection { get; set; }

        List<VelocityProfile> VelocityProfiles { get; set; }

        Roller Roller { get; set; }

        string BarcodePattern { get; set; }

        /// <summary>
        /// Crc16Array(Name, PlateType, Width ,Height, BarcodePattern, ImageDirection, VelocityProfile....)
        /// </summary>
        string Checksum { get; set; }

        string Name { get; set; }

        /// <summary>
        /// By the Uuid layout below, the first seven Uuid characters hold the plate type. With
        /// segments of 7, 2, 3 and 4 characters plus three dashes, a Uuid is 19 characters long.
        /// </summary>
        string PlateType { get; set; }

        /// <summary>
        /// PlateType[7]-ManufactCode[2]-VersionPackage[3]-PlateTypeVersion[4]
        /// </summary>
        string Uuid { get; set; }

        /// <summary>
        /// Returns the well name for a corner; GetWellPositionAtPlate(WellCorner) gives the
        /// matching coordinates.
        /// </summary>
        string GetCalibrationPointCoordinateWellName(WellCorner corner);

        /// <summary>
        /// Returns coordinates of the pipette well at the top left corner.
        /// </summary>
        /// <param name="corner"></param>
        Position3D GetWellPositionAtPlate(WellCorner corner);

        /// <summary>
        /// Calculate right coordinates position for the specific well on the plate
        /// based on the well position.
        /// </summary>
        /// <param name="microplatePos">X2Y3, X1Y2 or whatever well position available</param>
        /// <returns></returns>
        Position3D GetWellPositionAtPlate(MicroplatePos microplatePos);

        DrawingPoint GetImagingSectorCoordinates(MicroplatePos microplatePos);

        string GetSectionAlphabet(MicroplatePos microplatePos);

        int CountImagingTargets();

        int GetWellNumber(MicroplatePos microplatePos);

        /// <summary>
        /// Splits a corner into its row and column parts, both returned through out parameters.
        /// </summary>
        void MapWellCornerToIndex(WellCorner corner, out int rowPart, out int colPart);

        /// <summary>
        /// coordinateWellName is optional; when omitted it is an empty string.
        /// </summary>
        DrawingPointF SetCalibrationPointCoordinate(string calibrationPointName, DrawingPointF coordinate, string coordinateWellName = "");
    }
}
