using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace VerifyAuthenticode
{
    /// <summary>
    /// Checks the Authenticode signature of a PE file (exe or dll) in managed code: the PKCS#7
    /// signature in the file's certificate table, the file's digest that it signs, and the signer
    /// certificate, which is either pinned by thumbprint or must chain to a trusted root.
    /// </summary>
    public static class VerificationUtility
    {
        private const string Sha1Oid = "1.3.14.3.2.26";
        private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

        public static VerifyAuthenticodeResult Verify(string fileName, IEnumerable<string> fingerprints = null)
        {
            var file = File.ReadAllBytes(fileName);

            if (!TryFindCertificateTable(file, out int checksumOffset, out int securityEntryOffset, out int tableOffset, out int tableSize))
            {
                return VerifyAuthenticodeResult.NotSigned;
            }

            // The table starts with an 8-byte WIN_CERTIFICATE header (length, revision, type).
            var signedCms = new SignedCms();
            try
            {
                var signature = new byte[Math.Min(BitConverter.ToInt32(file, tableOffset), tableSize) - 8];
                Array.Copy(file, tableOffset + 8, signature, 0, signature.Length);
                signedCms.Decode(signature);
                signedCms.CheckSignature(true);
            }
            catch (Exception)
            {
                return VerifyAuthenticodeResult.InvalidSignature;
            }

            var signer = signedCms.SignerInfos[0];
            byte[] digest;
            using (HashAlgorithm hash = CreateHash(signer.DigestAlgorithm.Value))
            {
                if (hash == null)
                {
                    return VerifyAuthenticodeResult.InvalidSignature;
                }

                // The digest covers the whole file but the checksum, the security directory entry
                // and the certificate table itself.
                hash.TransformBlock(file, 0, checksumOffset, null, 0);
                hash.TransformBlock(file, checksumOffset + 4, securityEntryOffset - checksumOffset - 4, null, 0);
                hash.TransformBlock(file, securityEntryOffset + 8, tableOffset - securityEntryOffset - 8, null, 0);
                hash.TransformFinalBlock(file, tableOffset + tableSize, file.Length - tableOffset - tableSize);
                digest = hash.Hash;
            }

            // The signed SpcIndirectDataContent ends with the digest of the file.
            var content = signedCms.ContentInfo.Content;
            if (content.Length < digest.Length || !content.Skip(content.Length - digest.Length).SequenceEqual(digest))
            {
                return VerifyAuthenticodeResult.InvalidSignature;
            }

            var certificate = signer.Certificate;
            if (certificate == null)
            {
                return VerifyAuthenticodeResult.UntrustedCertificate;
            }

            if (fingerprints != null)
            {
                if (!fingerprints.Any(x => string.Equals(x, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                {
                    return VerifyAuthenticodeResult.UntrustedCertificate;
                }
            }
            else if (!BuildsToTrustedRoot(certificate, signedCms.Certificates))
            {
                return VerifyAuthenticodeResult.UntrustedCertificate;
            }

            if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter)
            {
                return VerifyAuthenticodeResult.CertificateExpired;
            }

            return VerifyAuthenticodeResult.Valid;
        }

        private static HashAlgorithm CreateHash(string digestAlgorithmOid)
        {
            switch (digestAlgorithmOid)
            {
                case Sha1Oid: return SHA1.Create();
                case Sha256Oid: return SHA256.Create();
                default: return null;
            }
        }

        /// <summary>
        /// Revocation is checked offline and an unknown revocation is ignored; the validity period
        /// is left to the caller, which reports it as CertificateExpired.
        /// </summary>
        private static bool BuildsToTrustedRoot(X509Certificate2 certificate, X509Certificate2Collection extraCertificates)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown |
                                                  X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
                                                  X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                                                  X509VerificationFlags.IgnoreRootRevocationUnknown |
                                                  X509VerificationFlags.IgnoreNotTimeValid |
                                                  X509VerificationFlags.IgnoreCtlNotTimeValid |
                                                  X509VerificationFlags.IgnoreNotTimeNested;
            chain.ChainPolicy.ExtraStore.AddRange(extraCertificates);
            return chain.Build(certificate);
        }

        /// <summary>
        /// Reads the offsets from the PE headers (PE32 or PE32+). False when the file is not a PE
        /// file or has no certificate table.
        /// </summary>
        private static bool TryFindCertificateTable(byte[] file, out int checksumOffset, out int securityEntryOffset, out int tableOffset, out int tableSize)
        {
            checksumOffset = securityEntryOffset = tableOffset = tableSize = 0;

            if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z')
            {
                return false;
            }

            int peOffset = BitConverter.ToInt32(file, 0x3C);
            int optionalHeaderOffset = peOffset + 24;
            if (peOffset < 0 || optionalHeaderOffset + 152 > file.Length || BitConverter.ToUInt32(file, peOffset) != 0x00004550)
            {
                return false;
            }

            bool isPe32Plus;
            switch (BitConverter.ToUInt16(file, optionalHeaderOffset))
            {
                case 0x10b: isPe32Plus = false; break;
                case 0x20b: isPe32Plus = true; break;
                default: return false;
            }

            int directoryCount = BitConverter.ToInt32(file, optionalHeaderOffset + (isPe32Plus ? 108 : 92));
            checksumOffset = optionalHeaderOffset + 64;
            securityEntryOffset = optionalHeaderOffset + (isPe32Plus ? 144 : 128);
            tableOffset = BitConverter.ToInt32(file, securityEntryOffset);
            tableSize = BitConverter.ToInt32(file, securityEntryOffset + 4);

            return directoryCount > 4 && tableSize > 8 && tableOffset >= securityEntryOffset + 8 && tableOffset <= file.Length - tableSize;
        }
    }
}
