using System;

namespace Flash.DataModel
{
    /// <summary>
    /// Each topic value equals its own constant name through nameof; for example, ErrorClearing is
    /// the string "ErrorClearing". Renaming a constant therefore changes the topic text on the bus,
    /// and code that still uses the old string literal stops matching. Several doc comments show an
    /// "On" prefix that the values do not carry. Only OnDownloadSupportPackageStartEnd has "On" in
    /// its value.
    /// </summary>
    public static class BusTopic
    {
        /// <summary>
        /// OnCertificateStatusReceived
        /// </summary>
        public const string CertificateStatusReceived = nameof(CertificateStatusReceived);

        /// <summary>
        /// OnDrawerHomeOperationCompleted
        /// </summary>
        public const string DrawerHomeOperationCompleted = nameof(DrawerHomeOperationCompleted);

        /// <summary>
        /// OnDrawerHomeOperationStarted
        /// </summary>
        public const string DrawerHomeOperationStarted = nameof(DrawerHomeOperationStarted);

        /// <summary>
        /// OnDrawerOperationCompleted
        /// </summary>
        public const string DrawerOperationCompleted = nameof(DrawerOperationCompleted);

        /// <summary>
        /// OnDrawerOperationStarted
        /// </summary>
        public const string DrawerOperationStarted = nameof(DrawerOperationStarted);

        /// <summary>
        /// OnGeneralErrorOrWarningMessage
        /// </summary>
        public const string GeneralErrorOrWarningMessage = nameof(GeneralErrorOrWarningMessage);

        /// <summary>
        /// HandCalibrationOnAxisStartEnd
        /// </summary>
        public const string HandCalibrationOnAxisStartEnd = nameof(HandCalibrationOnAxisStartEnd);

        /// <summary>
        /// OnDownloadSupportPackageStartEnd
        /// </summary>
        public const string OnDownloadSupportPackageStartEnd = nameof(OnDownloadSupportPackageStartEnd);

        /// <summary>
        /// OnNorvoLioIsDown
        /// </summary>
        public const string NorvoLioIsDown = nameof(NorvoLioIsDown);

        /// <summary>
        /// OnScanBarcodeOperation
        /// </summary>
        public const string ScanBarcodeOperation = nameof(ScanBarcodeOperation);

        /// <summary>
        /// InstrumentTestReport
        /// </summary>
        public const string InstrumentTestReport = nameof(InstrumentTestReport);

        /// <summary>
        /// Call to set instrument rebooting
        /// </summary>
        public const string SetInstrumentIsRebooting = nameof(SetInstrumentIsRebooting);

        /// <summary>
        /// Call to update flash plate information
        /// </summary>
        public const string FlashPlateInfoUpdate = nameof(FlashPlateInfoUpdate);

        /// <summary>
        /// Call to update flash plates' time estimations
        /// </summary>
        public const string FlashPlatesTimeEstimationsUpdate = nameof(FlashPlatesTimeEstimationsUpdate);

        /// <summary>
        /// Call to set instrument remote connection mode
        /// </summary>
        public const string SetInstrumentRemoteConnection = nameof(SetInstrumentRemoteConnection);

        /// <summary>
        /// Error Clearing Service
        /// </summary>
        public const string ErrorClearing = nameof(ErrorClearing);

        /// <summary>
        /// Custom Exception to being thrown for any Error Clearing Service exceeded
        /// </summary>
        public const string ErrorClearingException = nameof(ErrorClearingException);
    }
}
