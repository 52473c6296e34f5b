/*
 * Downloads a desktop client release for one server, installs it into that server's release folder
 * and starts it. DownloadSeldavexDesktop fetches the desktop archive and the shared-files archive
 * in parallel into memory. It then passes both to the storage service for verified extraction and
 * records the installation only after that succeeds. ShouldDownloadDesktop decides whether a
 * download is needed from the installed executable's file version. StartSeldavexDesktop checks the
 * executable's signature again, writes a fresh XML configuration into the release folder and
 * launches the process.
 */
using Data.Standard.Extensions;
using Data.Standard.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace Data.Standard.Services
{
    public class SeldavexDesktopService : ISeldavexDesktopService
    {
        protected readonly HttpClient _httpClient;
        protected readonly ISeldavexDesktopStorageService _desktopStorageService;
        protected readonly ILastUsedInstallationsService _lastUsedInstallationsService;

        public SeldavexDesktopService(HttpClient httpClient, ISeldavexDesktopStorageService desktopStorageService, ILastUsedInstallationsService lastUsedInstallationsService)
        {
            _httpClient = httpClient;
            _desktopStorageService = desktopStorageService;
            _lastUsedInstallationsService = lastUsedInstallationsService;
        }
        /// <summary>
        /// Download progress fills the first 90% of the caller's progress; extraction then reports
        /// 0.9 and completion reports 1. The cancellation token reaches both downloads and the
        /// extraction.
        /// </summary>
        public async Task DownloadSeldavexDesktop(DrasaTraSettings settings, ProgressWithText<float> progress = null, CancellationToken cancellationToken = default)
        {
            Logger.LogInfo($"Downloads desktop from: {settings.SeldavexDesktopDownloadUri} and {settings.SeldavexDesktopSharedDownloadUri}");
            Progress<float> desktopProgress = null;
            Progress<float> sharedFilesDownloadProgress = null;
            // Both callbacks write these captured locals, so every report combines the latest
            // value of each download.
            float desktopDownloadProgressValue = 0f;
            float desktopSharedDownloadProgressValue = 0f;
            float totalProgress = 0f;

            if (progress != null)
            {
                progress.Report(0, "Downloading desktop");
                desktopProgress = new Progress<float>(progressVal =>
                {
                    try
                    {
                        desktopDownloadProgressValue = progressVal;
                        totalProgress = desktopDownloadProgressValue + desktopSharedDownloadProgressValue;
                        // Averages the two downloads and scales the result into 0–0.9. For
                        // example, desktop at 0.5 and shared files at 0.3 give (0.8 / 2) * 0.9 =
                        // 0.36. Exceptions from the caller's reporter are swallowed inside the
                        // callback.
                        progress.Report((totalProgress / 2) * 0.9f);
                    }
                    catch
                    { }
                });
                sharedFilesDownloadProgress = new Progress<float>(progressVal =>
                {
                    try
                    {
                        desktopSharedDownloadProgressValue = progressVal;
                        totalProgress = desktopDownloadProgressValue + desktopSharedDownloadProgressValue;
                        progress.Report((totalProgress / 2) * 0.9f);
                    }
                    catch
                    { }
                });
            }

            // Both archives stay fully in memory until extraction ends, and they are disposed when
            // the block exits, also on failure.
            using (MemoryStream desktopStream = new MemoryStream())
            using (MemoryStream sharedFilesStream = new MemoryStream())
            {
                // WhenAll waits for both downloads, then throws if either failed, so nothing is
                // extracted from a partial pair.
                await Task.WhenAll(
                    _httpClient.DownloadAsync(settings.SeldavexDesktopDownloadUri, desktopStream, desktopProgress, cancellationToken: cancellationToken),
                    _httpClient.DownloadAsync(settings.SeldavexDesktopSharedDownloadUri, sharedFilesStream, sharedFilesDownloadProgress, cancellationToken: cancellationToken)
                    );

                Logger.LogInfo("Finished downloading, start verifying files.");

                if (progress != null)
                    progress.Report(0.9f, "Extracting desktop");

                // This replaces the whole release folder for the host, and a failed signature
                // check or extraction deletes it, so the installation is gone until the next
                // successful download.
                await _desktopStorageService.ExtractReleaseFiles(settings.SeldavexWebUri, settings, desktopStream, sharedFilesStream, cancellationToken);
                Logger.LogInfo("Files are verified.");
                // Runs only after extraction returned without throwing, so a failed verification
                // does not add or update the entry.
                _lastUsedInstallationsService.AddOrUpdate(settings);

                if (progress != null)
                    progress.Report(1, "Finished");
            }
        }
        /// <summary>
        /// Returns true when the executable is missing, when its file version cannot be read or
        /// parsed, or when it differs from settings.SeldavexDesktopVersion in either direction.
        /// </summary>
        public bool ShouldDownloadDesktop(DrasaTraSettings settings)
        {
            var currentDesktopPath = _desktopStorageService.GetDesktopExecutablePath(settings.SeldavexWebUri);

            if (!File.Exists(currentDesktopPath))
                return true;

            var currentDesktopVersion = _desktopStorageService.GetDesktopVersion(settings.SeldavexWebUri);

            if (currentDesktopVersion == null)
                return true;

            if (currentDesktopVersion != settings.SeldavexDesktopVersion)
                return true;

            return false;
        }
        /// <summary>
        /// Returns null when no executable is installed. Throws SeldavexFileVerificationException
        /// for any result but Valid against settings.CertificateFingerprints; here an expired
        /// certificate is refused, unlike during extraction. A non-empty login token is passed as
        /// the single argument /RefreshToken:&lt;token&gt;.
        /// </summary>
        public Process StartSeldavexDesktop(DrasaTraSettings settings, string loginToken = null)
        {
            var path = _desktopStorageService.GetDesktopExecutablePath(settings.SeldavexWebUri);

            if (!File.Exists(path))
                return null;

            var verificationResult = VerifyAuthenticode.VerificationUtility.Verify(path, settings.CertificateFingerprints);

            if (verificationResult != VerifyAuthenticode.VerifyAuthenticodeResult.Valid)
            {
                throw new SeldavexFileVerificationException(verificationResult, "Failed to validate certificate of Seldavex Desktop executable");
            }

            // Written on every start because extraction deletes the whole release folder, and any
            // earlier configuration with it.
            AddConfigurationsToDesktop(settings);

            var process= Process.Start(new ProcessStartInfo { FileName = path, Arguments = !string.IsNullOrEmpty(loginToken) ? "/RefreshToken:" + loginToken : string.Empty });

            _lastUsedInstallationsService.UpdateLastRunDate(settings.SeldavexWebUri);
            return process;
        }
        /// <summary>
        /// The target is &lt;release folder&gt;/Customizations/seldavex.xml; the folder is created
        /// if needed and any previous file is removed before saving.
        /// </summary>
        private void AddConfigurationsToDesktop(DrasaTraSettings settings)
        {
            var releaseFolderPath = _desktopStorageService.GetReleaseFolderPath(settings.SeldavexWebUri);
            var xmlFile = GetConfigFileForDesktop(settings);

            var basePath = Path.Combine(releaseFolderPath, "Customizations");

            if (!Directory.Exists(basePath))
                Directory.CreateDirectory(basePath);

            var configFilePath = Path.Combine(basePath, "seldavex.xml");

            if (File.Exists(configFilePath))
                File.Delete(configFilePath);

            xmlFile.Save(configFilePath);
        }
        private XmlDocument GetConfigFileForDesktop(DrasaTraSettings settings)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
            xmlDoc.AppendChild(xmldecl);

            XmlElement root = xmlDoc.CreateElement("configuration");

            XmlElement databaseElement = xmlDoc.CreateElement("DatabaseConnection");
            XmlElement providerElement = xmlDoc.CreateElement("Provider");
            providerElement.InnerText = "SQL Server";
            XmlElement proxyBaseUrlElement = xmlDoc.CreateElement("ProxyBaseUrl");
            proxyBaseUrlElement.InnerText = settings.SeldavexWebUri.Scheme + "://" + settings.SeldavexWebUri.DnsSafeHost;
            databaseElement.AppendChild(providerElement);
            databaseElement.AppendChild(proxyBaseUrlElement);

            XmlElement customSettingElements = xmlDoc.CreateElement("LogSettings");
            XmlElement clientLogDirectoryElement = xmlDoc.CreateElement("ClientLogDirectory");
            // CrashLog sits directly under the cache directory, beside the release folders, so
            // re-extraction does not delete the logs.
            clientLogDirectoryElement.InnerText = Path.Combine(_desktopStorageService.GetCacheDirectoryPath(), "CrashLog");
            customSettingElements.AppendChild(clientLogDirectoryElement);

            root.AppendChild(databaseElement);
            root.AppendChild(customSettingElements);

            xmlDoc.AppendChild(root);
            return xmlDoc;
        }
    }
}
