/*
 * Combinable bit flags for certificate checks; None (0) sets neither check.
 */
using System;

namespace Data.Standard.Services
{
    [Flags]
    public enum CertificateVerifyMode
    {
        None = 0,
        SeldavexCertificatePinned = 1,
        OnlineRevocationCheck = 2
    }
}
