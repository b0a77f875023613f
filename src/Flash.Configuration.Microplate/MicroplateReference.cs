using System;
using System.Collections.Generic;
using Flash.Common.Coordinate;
using Flash.DataModel.Microplate;

namespace Flash.Configuration.Microplate
{
    /// <summary>
    /// A microplate type as a labware file (JSON) defines it. Its targets form a grid: per direction, Count wells
    /// WellPitch apart, each imaged in Sections sections SectionPitch apart, the first at OffsetImaging from the
    /// plate's origin (mm). Rows run along Y, columns along X; wells are named row letter and column number ("A1").
    /// </summary>
    public class MicroplateReference : IMicroplateReference
    {
        public RowColDefintion RowDefinition { get; set; }

        public RowColDefintion ColDefinition { get; set; }

        public float PlateHeight { get; set; }

        public ImagingDirection ImagingDirection { get; set; }

        public List<VelocityProfile> VelocityProfiles { get; set; }

        public Roller Roller { get; set; }

        public string BarcodePattern { get; set; }

        public string Checksum { get; set; }

        public string Name { get; set; }

        public string PlateType { get; set; }

        public string Uuid { get; set; }

        /// <summary>
        /// Calibration points measured on plates of this type, by name: the coordinate and the well it was taken at.
        /// </summary>
        public Dictionary<string, (DrawingPointF Coordinate, string WellName)> CalibrationPoints { get; set; } = new();

        public string GetCalibrationPointCoordinateWellName(WellCorner corner)
        {
            MapWellCornerToIndex(corner, out int rowPart, out int colPart);
            return $"{(char)('A' + rowPart)}{colPart + 1}";
        }

        public Position3D GetWellPositionAtPlate(WellCorner corner)
        {
            MapWellCornerToIndex(corner, out int rowPart, out int colPart);
            return GetWellPositionAtPlate(new MicroplatePos(rowPart, colPart, 0, 0));
        }

        public Position3D GetWellPositionAtPlate(MicroplatePos microplatePos)
        {
            return new Position3D
            {
                X = Offset(ColDefinition, microplatePos.WellCol, microplatePos.SectionCol),
                Y = Offset(RowDefinition, microplatePos.WellRow, microplatePos.SectionRow),
                Z = PlateHeight
            };
        }

        public DrawingPoint GetImagingSectorCoordinates(MicroplatePos microplatePos)
        {
            return new DrawingPoint(microplatePos.WellCol * ColDefinition.Sections + microplatePos.SectionCol,
                microplatePos.WellRow * RowDefinition.Sections + microplatePos.SectionRow);
        }

        public string GetSectionAlphabet(MicroplatePos microplatePos)
        {
            return ((char)('A' + microplatePos.SectionRow * ColDefinition.Sections + microplatePos.SectionCol)).ToString();
        }

        public int CountImagingTargets()
        {
            return RowDefinition.Count * RowDefinition.Sections * ColDefinition.Count * ColDefinition.Sections;
        }

        public int GetWellNumber(MicroplatePos microplatePos)
        {
            return microplatePos.WellRow * ColDefinition.Count + microplatePos.WellCol + 1;
        }

        public void MapWellCornerToIndex(WellCorner corner, out int rowPart, out int colPart)
        {
            rowPart = corner is WellCorner.BottomLeft or WellCorner.BottomRight ? RowDefinition.Count - 1 : 0;
            colPart = corner is WellCorner.TopRight or WellCorner.BottomRight ? ColDefinition.Count - 1 : 0;
        }

        public DrawingPointF SetCalibrationPointCoordinate(string calibrationPointName, DrawingPointF coordinate, string coordinateWellName = "")
        {
            CalibrationPoints[calibrationPointName] = (coordinate, coordinateWellName);
            return coordinate;
        }

        private static double Offset(RowColDefintion definition, int well, int section)
        {
            return definition.OffsetImaging + well * definition.WellPitch + section * definition.SectionPitch;
        }
    }
}
