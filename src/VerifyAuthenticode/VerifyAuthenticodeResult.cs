/*
 * Outcomes of a signature check; only Valid means the file passed.
 */
namespace VerifyAuthenticode
{
    public enum VerifyAuthenticodeResult
    {
        Valid,
        NotSigned,
        InvalidSignature,
        UntrustedCertificate,
        CertificateExpired
    }
}
