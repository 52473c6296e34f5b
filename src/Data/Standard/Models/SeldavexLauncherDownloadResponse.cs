/*
 * Outcome of a launcher download: a success flag, the saved file's path, and an error message that
 * is null by default.
 */
namespace Data.Standard.Models
{
    public class SeldavexLauncherDownloadResponse
    {
        public bool IsSuccess { get; set; }

        public string DownloadedFilePath { get; set; }

        public string ErrorMessage { get; set; } = null;
    }
}
