/*
 * Event data carrying one read-only flag that says whether a certificate was found valid.
 */
namespace Flash.DataModel.EventArguments
{
    public class CertificateStatusEventArgs : EventArgs
    {
        public CertificateStatusEventArgs(bool certificateIsValid) => 
            this.CertificateIsValid = certificateIsValid;

        public bool CertificateIsValid { get; }
    }
}
