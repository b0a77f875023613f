/*
 * Accepts a certificate only when one is present and the TLS policy check reported no errors.
 * Otherwise it passes the certificate, which may be null, to the optional callback and returns
 * false.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Flash.Common.Services.Security.Abstractions
{
    /// <summary>
    /// Decides whether a server certificate (Suite, NorvoLio) is trusted.
    /// </summary>
    public static class CertificateValidator
    {
        public static bool Validate(X509Certificate certificate, SslPolicyErrors sslPolicyErrors, Action<X509Certificate> onInvalidCertificate = null)
        {
            // Any policy error is enough to reject, for example a name mismatch or an untrusted
            // chain.
            if (certificate != null && sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            onInvalidCertificate?.Invoke(certificate);
            return false;
        }
    }
}

namespace Flash.Common.Services.Security.Abstractions.Exceptions
{
    public class CertificateDateException : Exception
    {
        public CertificateDateException(string message)
            : base(message)
        {
        }
    }
}
