/*
 * Decides whether the launcher needs an update and downloads the new one. GetUpdateStatus compares
 * the running version with the server's. DownloadLauncher buffers the download in memory, then
 * either copies it or extracts the first zip entry to a uniquely named .exe path. It reports
 * success by whether that file now exists.
 */
using Data.Standard.Extensions;
using Data.Standard.Models;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Services
{
    public class SeldavexLauncherUpdateService : ISeldavexLauncherUpdateService
    {
        protected readonly HttpClient _httpClient;

        public SeldavexLauncherUpdateService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public SeldavexLauncherUpdateStatus GetUpdateStatus(VersionSeldavex runningVersion, DrasaTraSettings launcherSettings)
        {
            // Uses the parsed version when FormatCalculatedFields has filled it; otherwise it
            // parses the string here.
            VersionSeldavex remoteVersion = launcherSettings.SeldavexLauncherVersion ?? new VersionSeldavex(launcherSettings.SeldavexLauncherVersionString);
            return GetUpdateStatus(runningVersion, remoteVersion);
        }

        /// <summary>
        /// Order matters: an equal or newer running version returns Good first. Only an older one
        /// is tested with IsDatabaseCompatible, which gives Major when the remote version rejects
        /// it and Patch otherwise.
        /// </summary>
        public SeldavexLauncherUpdateStatus GetUpdateStatus(VersionSeldavex runningVersion, VersionSeldavex remoteVersion)
        {
            if (runningVersion >= remoteVersion)
            {
                return SeldavexLauncherUpdateStatus.Good;
            }

            if (!remoteVersion.IsDatabaseCompatible(runningVersion))
            {
                return SeldavexLauncherUpdateStatus.Major;
            }

            return SeldavexLauncherUpdateStatus.Patch;
        }

        public async Task<SeldavexLauncherDownloadResponse> DownloadLauncher(string uriString, string? downloadFolder = null, System.IProgress<float>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await DownloadLauncher(new Uri(uriString, UriKind.RelativeOrAbsolute), downloadFolder, progress, cancellationToken);
        }

        /// <summary>
        /// The whole download is held in a MemoryStream, so the helpers can rewind it; progress and
        /// cancellation go only to DownloadAsync, not to the extraction or the copy.
        /// </summary>
        public async Task<SeldavexLauncherDownloadResponse> DownloadLauncher(Uri uri, string? downloadFolder = null, System.IProgress<float>? progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            SeldavexLauncherDownloadResponse response = new SeldavexLauncherDownloadResponse();

            using var downloadedFileStream = new MemoryStream();
            Logger.LogInfo($"Download updated launcher.");
            await _httpClient.DownloadAsync(uri, downloadedFileStream, progress, cancellationToken);
            downloadedFileStream.Position = 0;

            string tempFileName = GetTempFileName(".exe", downloadFolder, "SetupSeldavexLauncher_");

            Logger.LogInfo("Extract new launcher files.");
            if (uri.OriginalString.Contains(".zip"))
            {
                await ExtractZipContentToTempFile(tempFileName, downloadedFileStream);
            }
            else
            {
                await CopyStreamToTempFile(tempFileName, downloadedFileStream);
            }

            // An archive without a launcher entry writes no file.
            response.IsSuccess = File.Exists(tempFileName);
            // The path is returned even when IsSuccess is false.
            response.DownloadedFilePath = tempFileName;
            return response;
        }

        private string GetTempFileName(string fileExtension, string? overriddenDirectory = null, string? filePrefix = null)
        {
            if (!fileExtension.StartsWith("."))
            {
                fileExtension = "." + fileExtension;
            }

            string tmpDirectory = overriddenDirectory;
            // A null or empty override falls back to the expanded %temp% directory.
            if (string.IsNullOrEmpty(tmpDirectory))
            {
                tmpDirectory = Environment.ExpandEnvironmentVariables("%temp%");
            }

            // With the prefix SetupSeldavexLauncher_, the added underscore gives
            // SetupSeldavexLauncher__<guid>.exe; the GUID keeps names unique, so CreateNew in the
            // helpers does not meet an existing file.
            string fileName = $"{(filePrefix != null ? filePrefix + "_" : "")}{Guid.NewGuid()}{fileExtension}";

            return Path.Combine(tmpDirectory, fileName);
        }

        private async Task CopyStreamToTempFile(string fileName, Stream downloadedFileStream)
        {
            downloadedFileStream.Position = 0;
            using (var newFileStream = new FileStream(fileName, FileMode.CreateNew))
            {
                await downloadedFileStream.CopyToAsync(newFileStream);
            }
        }

        private async Task ExtractZipContentToTempFile(string fileName, Stream downloadedFileStream)
        {
            // Extract the launcher file from the archive.
            downloadedFileStream.Position = 0;
            using ZipArchive downloadedArchive = new ZipArchive(downloadedFileStream, ZipArchiveMode.Read);
            ZipArchiveEntry? file = downloadedArchive.Entries.FirstOrDefault();
            // Only the first entry is considered, and its name must contain launcher in any letter
            // case, as in SeldavexLauncher.exe; later entries are ignored.
            if (file != null && file.Name.IndexOf("launcher", StringComparison.OrdinalIgnoreCase) > -1)
            {
                using (var newFileStream = new FileStream(fileName, FileMode.CreateNew))
                using (var fileStreamToExtract = file.Open())
                {
                    await fileStreamToExtract.CopyToAsync(newFileStream);
                }
            }
        }
    }
}
