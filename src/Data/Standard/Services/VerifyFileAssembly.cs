/*
 * Verifies a signed file in stages: the file must exist, its Authenticode signature must yield a
 * certificate, that certificate's serial may be checked against a pin list, and last its chain is
 * built with revocation checking. Successful online builds are cached per certificate hash in
 * static state for a period chosen at random once per process. While an entry is current, later
 * checks of the same certificate use offline revocation. The early stages return false with one
 * message, and the chain stage returns every element's status messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Data.Standard.Services
{
    /// <summary>
    /// This class is used to verify the file assembly is signed by the Seldavex company.
    /// </summary>
    internal class VerifyFileAssembly
    {
        /// <summary>
        /// Maps a certificate hash to the time of its last successful online chain build; the field
        /// is static, so every instance shares it.
        /// </summary>
        static Dictionary<string, System.DateTime> gLastOnlineVerification = new Dictionary<string, DateTime>();


        /// <summary>
        /// Random.Next excludes the upper bound, so the window is 600 to 1199 minutes and stays
        /// fixed for the life of the process.
        /// </summary>
        static int OnlineVerifyCacheTimeInMin = new Random().Next(600, 1200);

        public (bool success, IEnumerable<string> Messages) VerifyFile(string fileName, string[] requiredCertSerialNR, CertificateVerifyMode mode)
        {
            if (File.Exists(fileName) == false)
            {
                return (false, new List<string> { "Failed to find file: " + fileName });
            }

            var cert = GetCertFromFile(fileName);
            if (cert == null)
            {
                return (false, new List<string> { "Failed to get cerficiate from file: " + fileName });
            }

            if (mode.HasFlag(CertificateVerifyMode.SeldavexCertificatePinned))
            {
                var certSerial1 = cert.SerialNumber;
                var certSerial2 = cert.GetSerialNumberString();

                // && binds tighter than ||, so this fails when both serial forms are empty or when
                // no pin list is given.
                if (string.IsNullOrEmpty(certSerial1) && string.IsNullOrEmpty(certSerial2) || requiredCertSerialNR == null)
                {
                    return (false, new List<string> { "Failed to get Serial number from certificate" });
                }

                bool hasMatch = false;
                foreach (var serialNRToCompare in requiredCertSerialNR)
                {
                    // Both serial formats are tried against each pin without regard to case, so
                    // AB12 matches ab12; an empty certificate serial never matches.
                    if (CompareSerial(certSerial1, serialNRToCompare) || CompareSerial(certSerial2, serialNRToCompare))
                    {
                        hasMatch = true;
                        break;
                    }
                }

                if (hasMatch == false)
                {
                    return (false, new List<string> { "Certificate did not match provided serial numbers" });
                }
            }

            // Without the OnlineRevocationCheck flag the chain is still built, but with offline
            // revocation.
            var checkOnline= mode.HasFlag(CertificateVerifyMode.OnlineRevocationCheck);

            return VerifyCertificateChain(cert,checkOnline);
        }

        private static bool CompareSerial(string a, string b)
        {
            if (string.IsNullOrEmpty(a))
            {
                return false;
            }

            return a.Equals(b, StringComparison.InvariantCultureIgnoreCase);
        }

        private (bool success, IEnumerable<string> Messages) VerifyCertificateChain(X509Certificate2 cert, bool verifyOnline)
        {
            if (verifyOnline)
            {
                string certHash = FileHasher.ConvertHashToString(cert.GetCertHash());
                if (gLastOnlineVerification.TryGetValue(certHash, out var lastValidated))
                {
                    // With a 700-minute window, a validation 650 minutes ago skips the online
                    // check. At 701 minutes the entry is removed, which also lets the Add below
                    // succeed, since Dictionary.Add throws on an existing key.
                    if ((DateTime.Now - lastValidated).TotalMinutes <= OnlineVerifyCacheTimeInMin)
                    {
                        verifyOnline = false;
                    }
                    else
                    {
                        gLastOnlineVerification.Remove(certHash);
                    }
                }
            }

            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

            if (verifyOnline)
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;

            }
            else
            {
                // Offline mode uses only locally cached revocation data and ignores unknown
                // revocation status at every level, so a missing list does not fail the build.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown |
                                            X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
                                            X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
                                            X509VerificationFlags.IgnoreRootRevocationUnknown;
            }
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0);
            // Added in both modes: expired or not-yet-valid certificates and time-nesting errors
            // do not fail the chain.
            chain.ChainPolicy.VerificationFlags |= 
                                X509VerificationFlags.IgnoreNotTimeValid |
                                X509VerificationFlags.IgnoreCtlNotTimeValid |
                                X509VerificationFlags.IgnoreNotTimeNested;

            List<string> messages = new List<string>();
            var chainResult = chain.Build(cert);

            // Status messages from every chain element are collected, even when the build
            // succeeds.
            foreach (var chainElement in chain.ChainElements)
            {
                foreach (var status in chainElement.ChainElementStatus)
                {
                    messages.Add(status.Status.ToString() + " - " + status.StatusInformation);
                }
            }

            // Only a successful online build is cached; an offline or failed build leaves no
            // entry.
            if (chainResult && chain.ChainPolicy.RevocationMode== X509RevocationMode.Online)
            {
                string certHash = FileHasher.ConvertHashToString(cert.GetCertHash());
                gLastOnlineVerification.Add(certHash, System.DateTime.Now);
            }


            return (chainResult, messages);
        }

        private X509Certificate2? GetCertFromFile(string fileName)
        {
            try
            {
                // CreateFromSignedFile does not check the file against its signature, so a file
                // changed after signing, or with a broken signature, gives no certificate. The empty
                // pin list skips Verify's own chain build; VerifyCertificateChain builds the chain.
                var signature = VerifyAuthenticode.VerificationUtility.Verify(fileName, Array.Empty<string>());
                // Other results fall through, and the certificate is read from the signature.
                if (signature == VerifyAuthenticode.VerifyAuthenticodeResult.NotSigned || signature == VerifyAuthenticode.VerifyAuthenticodeResult.InvalidSignature)
                {
                    return null;
                }

                return new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));
            }
            catch
            {
                // Any exception, such as CreateFromSignedFile on an unsigned file, reaches
                // VerifyFile as a null certificate and is reported there as a failure to get the
                // certificate.
                return null;
            }
        }
    }
}
