using Flash.Common.Services.HardwareInfo.Abstractions;
using Flash.DataModel.Modules;
using Flash.Features.Business.Maintenance.ErrorClearing.Abstractions.Dto.Enums;

namespace Flash.Features.Business.Maintenance.ErrorClearing.Abstractions
{
    /// <summary>
    /// Tells the UI how the error clearing goes: per module, then returning the plates and scanning the barcodes.
    /// </summary>
    public interface IErrorClearingProgressNotifier
    {
        void NotifyErrorClearingStart(IHardwareInfo hardwareInfo);

        void NotifyErrorClearingProgress(IModule module, ErrorClearingState state);

        void NotifyPlateStoringProgress(ErrorClearingState state);

        void NotifyBarcodeScanningProgress(ErrorClearingState state);

        void NotifyErrorClearingWithRestartException();
    }
}
