/*
 * Manages per-server desktop installations under the configured cache directory, in one release
 * folder named after each server's DNS host. ExtractReleaseFiles rebuilds that folder from two zip
 * archives. It first creates every folder either archive needs, then writes each file and checks
 * the signature of each .dll and .exe right after writing it. If any step throws, it deletes the
 * whole folder. Every entry path goes through GetPathInsideDirectory, which refuses paths that
 * leave the release folder. The path and version helpers derive all locations from the host name,
 * and the static startup methods remove installation folders with no stored connection, plus any
 * Store or Extracted-* folders.
 */
using Data.Standard.Extensions;
using Data.Standard.Models;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Services
{
    public class SeldavexDesktopStorageService : ISeldavexDesktopStorageService
    {
        /// <summary>
        /// Fixed executable name; the path helpers and Startup_Cleanup use it to locate and
        /// recognize an installation folder.
        /// </summary>
        protected static readonly string _seldavexDesktopExecutableName = "Seldavex.exe";

        protected readonly ApplicationOptions _applicationOptions;
        protected readonly ILastUsedInstallationsService _lastUsedInstallationsService;

        public SeldavexDesktopStorageService(IOptions<ApplicationOptions> options, ILastUsedInstallationsService lastUsedInstallationsService)
        {
            _applicationOptions = options.Value;
            _lastUsedInstallationsService = lastUsedInstallationsService;
        }

        #region Public Methods
        /// <summary>
        /// Only the host part of the URI is used, so URIs that differ only in scheme, port or path
        /// share one release folder.
        /// </summary>
        public async Task<bool> ExtractReleaseFiles(Uri seldavexWeb, DrasaTraSettings settings, Stream seldavexDesktopStream, Stream sharedFilesStream, CancellationToken cancellationToken = default)
        {
            return await ExtractReleaseFiles(seldavexWeb.DnsSafeHost, settings, seldavexDesktopStream, sharedFilesStream, cancellationToken);
        }
        /// <summary>
        /// Any existing release folder is deleted first, so files from a previous release never
        /// survive into the new one; the new one is deleted again when extraction fails.
        /// </summary>
        public async Task<bool> ExtractReleaseFiles(string seldavexWeb, DrasaTraSettings settings, Stream seldavexDesktopStream, Stream sharedFilesStream, CancellationToken cancellationToken = default)
        {
            var extractionDirectory = GetReleaseFolderPath(seldavexWeb);

            if (Directory.Exists(extractionDirectory))
                Directory.Delete(extractionDirectory, true);

            if (!Directory.Exists(extractionDirectory))
                Directory.CreateDirectory(extractionDirectory);

            // Without leaveOpen, disposing each ZipArchive also disposes the stream it was given.
            using (var seldavexDesktopZip = new System.IO.Compression.ZipArchive(seldavexDesktopStream, System.IO.Compression.ZipArchiveMode.Read))
            using (var sharedFilesZip = new System.IO.Compression.ZipArchive(sharedFilesStream, System.IO.Compression.ZipArchiveMode.Read))
            {
                try
                {
                    // Create base directories for the zip extraction
                    CreateExtractionDirectoriesAndGetSize(seldavexDesktopZip, extractionDirectory);
                    CreateExtractionDirectoriesAndGetSize(sharedFilesZip, extractionDirectory);
                    // All folders exist before any file is written. Shared files are written after
                    // desktop files, and FileMode.Create overwrites, so an entry present in both
                    // archives ends up with the shared archive's content.
                    await ExtractFilesToDirectory(seldavexDesktopZip, extractionDirectory, settings, cancellationToken);
                    await ExtractFilesToDirectory(sharedFilesZip, extractionDirectory, settings, cancellationToken);
                }
                catch (Exception)
                {
                    // A failed, refused or cancelled extraction leaves no half-filled release folder.
                    Directory.Delete(extractionDirectory, true);
                    throw;
                }
                // Success is only ever reported as true; every failure surfaces as an exception.
                return true;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Returns the absolute path of an entry under directory, or throws InvalidDataException.
        /// The trailing separator makes the prefix test match whole folder names. With base
        /// C:\cache\host\, an entry resolving to C:\cache\host2\a.dll fails, and so does ../a.dll,
        /// which resolves to C:\cache\a.dll. The comparison ignores case.
        /// </summary>
        private static string GetPathInsideDirectory(string directory, string entryPath)
        {
            var basePath = Path.GetFullPath(directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryPath));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Zip entry (" + entryPath + ") is outside of the extraction directory");

            return fullPath;
        }
        /// <summary>
        /// Entries without "/" lie at the root and need no folder. An entry without a file name is
        /// a directory, so its full name is the folder; otherwise the trailing file name is
        /// stripped from it. The returned value is the sum of uncompressed lengths.
        /// </summary>
        private long CreateExtractionDirectoriesAndGetSize(ZipArchive zip, string extractionDirectory)
        {
            var directories = new List<string>();
            long totalSize = 0;

            foreach (var zipArchiveEntry in zip.Entries)
            {
                if (zipArchiveEntry.FullName.Contains("/"))
                {
                    string directoryCreationString;

                    if (zipArchiveEntry.Name.Length == 0)
                    {
                        directoryCreationString = zipArchiveEntry.FullName;
                    }
                    else
                    {
                        // For bin/x64/a.dll with Name a.dll, this keeps 13 - 5 - 1 = 7 characters,
                        // giving bin/x64 without the trailing slash.
                        directoryCreationString = zipArchiveEntry.FullName.Substring(0, zipArchiveEntry.FullName.Length - zipArchiveEntry.Name.Length - 1);
                    }
                    // The list deduplicates only within one archive; the second call builds its
                    // own list. Directory.CreateDirectory also creates any missing parent folders.
                    if (!directories.Contains(directoryCreationString))
                    {
                        directories.Add(directoryCreationString);
                        var finalExtractionDirectory = GetPathInsideDirectory(extractionDirectory, directoryCreationString);
                        if (!Directory.Exists(finalExtractionDirectory))
                        {
                            Directory.CreateDirectory(finalExtractionDirectory);
                        }
                    }
                }
                totalSize += zipArchiveEntry.Length;
            }
            return totalSize;
        }
        /// <summary>
        /// Writes each file entry, overwriting existing files, then verifies .dll and .exe files on
        /// disk. Files written before an exception stay in place until ExtractReleaseFiles deletes
        /// the folder.
        /// </summary>
        private async Task ExtractFilesToDirectory(ZipArchive zip, string extractionDirectory, DrasaTraSettings settings, CancellationToken cancellationToken = default)
        {
            foreach (var zipArchiveEntry in zip.Entries)
            {
                // Entries without a file name are directories and are skipped.
                if (zipArchiveEntry.Name.Length != 0)
                {
                    var extractPath = GetPathInsideDirectory(extractionDirectory, zipArchiveEntry.FullName);
                    using (var innerInputStream = zipArchiveEntry.Open())
                    using (var innerOutputStream = new FileStream(extractPath, FileMode.Create, FileAccess.Write))
                    {
                        // The token is observed while copying, so cancellation throws mid-file and
                        // the caller then removes the release folder.
                        await innerInputStream.CopyToAsync(innerOutputStream, 81920, cancellationToken);
                    }

                    //Verify dll and exe files
                    if (extractPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || extractPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        VerifyAuthenticode.VerifyAuthenticodeResult result;
                        // DLLs are verified without fingerprints and executables against
                        // settings.CertificateFingerprints. Only Valid and CertificateExpired let
                        // extraction continue.
                        if (extractPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                            result = VerifyAuthenticode.VerificationUtility.Verify(extractPath);
                        else
                            result = VerifyAuthenticode.VerificationUtility.Verify(extractPath, settings.CertificateFingerprints);

                        switch (result)
                        {
                            case VerifyAuthenticode.VerifyAuthenticodeResult.Valid:
                            case VerifyAuthenticode.VerifyAuthenticodeResult.CertificateExpired:
                                break;
                            default:
                                throw new SeldavexFileVerificationException(result, "Failed to verify certificate on file (" + extractPath + "), check eventlog for details");
                        }
                    }
                }
            }
        }
        #endregion

        #region Seldavex Desktop
        public VersionSeldavex? GetDesktopVersion(Uri seldavexWeb)
        {
            return GetDesktopVersion(seldavexWeb.DnsSafeHost);
        }
        /// <summary>
        /// Returns null when the release folder or the executable is absent, or when the
        /// executable's FileVersion does not parse as VersionSeldavex. A null result makes
        /// ShouldDownloadDesktop request a download.
        /// </summary>
        public VersionSeldavex? GetDesktopVersion(string seldavexWeb)
        {
            if (!ReleaseFolderExists(seldavexWeb))
                return null;

            var pathToSeldavexExe = Path.Combine(GetReleaseFolderPath(seldavexWeb), _seldavexDesktopExecutableName);

            if (!File.Exists(pathToSeldavexExe))
                return null;

            var fileInformation = FileVersionInfo.GetVersionInfo(pathToSeldavexExe);

            if (fileInformation == null)
                return null;

            if (VersionSeldavex.TryParse(fileInformation.FileVersion, out VersionSeldavex version))
                return version;

            return null;
        }
        #endregion

        #region Seldavex Desktop files
        public bool ReleaseFolderExists(Uri seldavexWeb)
        {
            return Directory.Exists(GetReleaseFolderPath(seldavexWeb));
        }
        public bool ReleaseFolderExists(string seldavexWeb)
        {
            return Directory.Exists(GetReleaseFolderPath(seldavexWeb));
        }
        public string GetReleaseFolderName(Uri seldavexWeb)
        {
            return seldavexWeb.DnsSafeHost;
        }
        /// <summary>
        /// The string overloads expect the host name itself and return it unchanged, so they match
        /// the Uri overloads only when given DnsSafeHost.
        /// </summary>
        public string GetReleaseFolderName(string seldavexWeb)
        {
            return seldavexWeb;
        }
        /// <summary>
        /// For a URI with host H, this yields &lt;cache directory&gt;\H.
        /// </summary>
        public string GetReleaseFolderPath(Uri seldavexWeb)
        {
            return Path.Combine(_applicationOptions.CacheDirectoryPath, GetReleaseFolderName(seldavexWeb));
        }
        public string GetReleaseFolderPath(string seldavexWeb)
        {
            return Path.Combine(_applicationOptions.CacheDirectoryPath, GetReleaseFolderName(seldavexWeb));
        }
        public string GetDesktopExecutablePath(Uri seldavexWeb)
        {
            return Path.Combine(GetReleaseFolderPath(seldavexWeb), _seldavexDesktopExecutableName);
        }
        public string GetDesktopExecutablePath(string seldavexWeb)
        {
            return Path.Combine(GetReleaseFolderPath(seldavexWeb), _seldavexDesktopExecutableName);
        }
        /// <summary>
        /// Also used as the parent of the CrashLog folder written into the desktop configuration.
        /// </summary>
        public string GetCacheDirectoryPath()
        {
            return _applicationOptions.CacheDirectoryPath;
        }
        #endregion

        #region Startup operations
        /// <summary>
        /// Reads the last-used installations file from appDataPath and collects the host of every
        /// stored URL. It then deletes each direct subfolder of appDataPath that holds Seldavex.exe
        /// but whose path does not end with any of those hosts. Nothing is deleted when the storage
        /// file is absent. Errors are logged and rethrown, and deletions made before the error
        /// remain.
        /// </summary>
        public static void Startup_Cleanup(string appDataPath)
        {
            try
            {
                Logger.LogInfo($"Remove unused installations without any connected folders.");

                var storageFile = Path.Combine(appDataPath, LastUsedInstallationsService.StorageFileName);

                if (!File.Exists(storageFile))
                    return;

                var connectedUrls = LastUsedInstallationsService.FromJson(File.ReadAllText(storageFile))
                    .Select(x => x.Value.URL.DnsSafeHost).ToList();

                var foldersToDelete = Directory.GetDirectories(appDataPath)
                    .Where(x => File.Exists(Path.Combine(x, _seldavexDesktopExecutableName))).ToList();

                foreach (var directory in foldersToDelete)
                {
                    if (!connectedUrls.Where(x => directory.EndsWith(x)).Any())
                    {
                        Directory.Delete(directory, true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw;
            }
        }
        /// <summary>
        /// RemoveStoreFolder runs first; both rethrow, so a failure there skips
        /// RemoveOldExtractedFiles.
        /// </summary>
        public static void Upgrade(string appDataPath)
        {
            RemoveStoreFolder(appDataPath);
            RemoveOldExtractedFiles(appDataPath);
        }
        /// <summary>
        /// Deletes appDataPath\Store recursively when it exists, and does nothing otherwise.
        /// </summary>
        private static void RemoveStoreFolder(string appDataPath)
        {
            try
            {
                var storeFolderName = "Store";
                var storeFolderPath = Path.Combine(appDataPath, storeFolderName);

                if (!Directory.Exists(storeFolderPath))
                    return;

                Logger.LogInfo($"Remove Store folder");
                Directory.Delete(storeFolderPath, true);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw;
            }
        }
        private static void RemoveOldExtractedFiles(string appDataPath)
        {
            try
            {
                // Matches only direct subfolders whose names start with Extracted-; when there are
                // none, nothing is logged or deleted.
                var directories = Directory.GetDirectories(appDataPath, "Extracted-*");

                if (directories == null || directories.Length == 0)
                    return;

                Logger.LogInfo($"Remove old Extracted folders");

                foreach (var dir in directories)
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw;
            }
        }
        #endregion
    }
}
