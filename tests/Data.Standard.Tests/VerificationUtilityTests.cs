/*
 * Signs a copy of the VerifyAuthenticode assembly with throwaway certificates. It then checks each
 * verification result: valid for a listed signer, untrusted for unlisted signers or no list, not
 * signed for the original, and an invalid signature after a flipped bit. It also checks that an
 * expired certificate is reported as expired.
 */
using System.IO;
using VerifyAuthenticode;
using Xunit;

namespace Data.Standard.Tests
{
    public class VerificationUtilityTests
    {
        [Fact]
        public void ChecksSignatureDigestAndSigner()
        {
            using (var folder = new TempFolder())
            {
                var unsigned = typeof(VerificationUtility).Assembly.Location;
                var signed = folder.File("signed.dll");
                var thumbprint = folder.SignCopy(unsigned, signed, "Test");

                // The thumbprint is lowercased and placed after another entry. Matching is
                // case-insensitive, and any entry in the list may match.
                Assert.Equal(VerifyAuthenticodeResult.Valid, VerificationUtility.Verify(signed, new[] { "x", thumbprint.ToLowerInvariant() }));
                Assert.Equal(VerifyAuthenticodeResult.UntrustedCertificate, VerificationUtility.Verify(signed, new[] { "435E4C426587C21DF0A0D26A67459F9163E48AFF" }));
                // With no thumbprint list, a self-signed signer is untrusted.
                Assert.Equal(VerifyAuthenticodeResult.UntrustedCertificate, VerificationUtility.Verify(signed));
                // An unsigned file gives NotSigned even when its thumbprint list is supplied.
                Assert.Equal(VerifyAuthenticodeResult.NotSigned, VerificationUtility.Verify(unsigned, new[] { thumbprint }));

                var changed = File.ReadAllBytes(signed);
                // Flipping one bit a third of the way in breaks the digest, so the result is
                // InvalidSignature, not NotSigned.
                changed[changed.Length / 3] ^= 1;
                File.WriteAllBytes(signed, changed);
                Assert.Equal(VerifyAuthenticodeResult.InvalidSignature, VerificationUtility.Verify(signed, new[] { thumbprint }));

                var expiredSigned = folder.File("expired.dll");
                var expiredThumbprint = folder.SignCopy(unsigned, expiredSigned, "Old", expired: true);
                // The expired signer is listed, so the result is CertificateExpired and not
                // UntrustedCertificate.
                Assert.Equal(VerifyAuthenticodeResult.CertificateExpired, VerificationUtility.Verify(expiredSigned, new[] { expiredThumbprint }));
            }
        }
    }
}
