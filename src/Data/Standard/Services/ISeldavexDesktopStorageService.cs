/*
 * Places the desktop release on disk per web installation: ExtractReleaseFiles unpacks the desktop
 * and shared zip streams and reports success as a bool, while the other members give the release
 * folder, the executable path, a nullable installed version and the cache directory.
 */
using Data.Standard.Models;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Services
{
    public interface ISeldavexDesktopStorageService
    {
        Task<bool> ExtractReleaseFiles(Uri seldavexWeb, DrasaTraSettings settings, Stream seldavexDesktopStream, Stream sharedFilesStream, CancellationToken cancellationToken = default);

        string GetDesktopExecutablePath(Uri seldavexWeb);

        VersionSeldavex? GetDesktopVersion(Uri seldavexWeb);

        string GetReleaseFolderPath(Uri seldavexWeb);

        string GetCacheDirectoryPath();
    }
}
