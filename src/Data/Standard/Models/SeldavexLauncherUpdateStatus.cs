/*
 * Launcher update check result; anything but Good makes MainWindow update.
 */
namespace Data.Standard.Models
{
    public enum SeldavexLauncherUpdateStatus
    {
        Good,
        Patch,
        Major
    }
}
