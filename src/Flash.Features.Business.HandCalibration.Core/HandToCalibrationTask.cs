/*
 * Describes one hand calibration target: the plate position, whether the calibration is automatic,
 * and whether it is a barcode-scanner position calibration. TargetName is computed once, at
 * construction, from the position's GetTargetName.
 */
using Flash.DataModel.Plates;
using Flash.DataModel.Tasks;

namespace Flash.Features.Business.HandCalibration.Core
{
    public class HandToCalibrationTask : TaskBase
    {
        public HandToCalibrationTask(PlatePosition targetCalibration, bool isAutomatic, bool isBarcodeScannerCalibration = false)
        {
            TargetCalibration = targetCalibration;
            TargetName = targetCalibration.GetTargetName();
            IsAutomatic = isAutomatic;
            IsBarcodeScannerCalibration = isBarcodeScannerCalibration;
        }
        public bool IsBarcodeScannerCalibration { get; }
        public bool IsAutomatic { get; }
        public PlatePosition TargetCalibration { get; }
        public string TargetName { get; }
    }
}
