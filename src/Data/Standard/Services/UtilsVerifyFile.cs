/*
 * Entry points for file checks: reading a file's product version, and verifying a file's signing
 * certificate against a fixed list of allowed serial numbers through VerifyFileAssembly.
 */
using Data.Standard.Models;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Data.Standard.Services
{
    public static class UtilsVerifyFile
    {
        public static VersionSeldavex GetFileVersion(FileInfo fi)
        {
            FileVersionInfo productVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fi.FullName);
            // The product version string from the file's version resource is parsed by
            // VersionSeldavex.Parse.
            return VersionSeldavex.Parse(productVersionInfo.ProductVersion);
        }

        public static (bool success, IEnumerable<string> Messages) Verify(string fileName, CertificateVerifyMode mode = CertificateVerifyMode.SeldavexCertificatePinned | CertificateVerifyMode.OnlineRevocationCheck)
        {
            // This is what we support, any of them are ok and can be extended in the future.
            string[] seldavexCertificateSerialNRs = new string[] {
                "6600A089686DDE02", // Planias old certificate
                "378fea8f6685fe1a010c2753212ca16e", // Comodo Company
                "00e4fd4e8bc91596d0", // DigiCert
            };

            // A new verifier per call still shares the static online-revocation cache.
            VerifyFileAssembly verifyCert = new VerifyFileAssembly();
            return verifyCert.VerifyFile(fileName, seldavexCertificateSerialNRs, mode);
        }
    }
}
