/*
 * Downloads and starts the desktop client for an installation: ShouldDownloadDesktop decides
 * whether DownloadSeldavexDesktop must run before StartSeldavexDesktop, which takes an optional
 * login token and returns the started process.
 */
using Data.Standard.Models;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Data.Standard.Services
{
    public interface ISeldavexDesktopService
    {
        Task DownloadSeldavexDesktop(DrasaTraSettings settings, ProgressWithText<float> progress = null, CancellationToken cancellationToken = default);

        bool ShouldDownloadDesktop(DrasaTraSettings settings);

        Process StartSeldavexDesktop(DrasaTraSettings settings, string loginToken = null);
    }
}
