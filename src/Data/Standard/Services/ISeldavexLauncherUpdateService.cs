/*
 * Decides from the server's settings whether the running launcher needs updating, and downloads
 * the new launcher, optionally into a given folder and with progress reports.
 */
using Data.Standard.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Services
{
    public interface ISeldavexLauncherUpdateService
    {
        SeldavexLauncherUpdateStatus GetUpdateStatus(VersionSeldavex runningVersion, DrasaTraSettings launcherSettings);

        Task<SeldavexLauncherDownloadResponse> DownloadLauncher(Uri uri, string? downloadFolder = null, IProgress<float>? progress = null, CancellationToken cancellationToken = default);
    }
}
