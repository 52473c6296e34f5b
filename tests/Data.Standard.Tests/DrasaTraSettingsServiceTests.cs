/*
 * Exercises DrasaTraSettingsService over real HTTP against a temporary folder served on a loopback
 * host, with the settings file placed at api/Clients/Version.txt. The tests cover URL resolution,
 * the difference between a missing and an incomplete file, and the version compatibility rule.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Data.Standard.Models;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class DrasaTraSettingsServiceTests
    {
        /// <summary>
        /// The download URLs are relative, so the service must resolve them against the site URI;
        /// the versions are parsed into VersionSeldavex.
        /// </summary>
        private const string Settings = "{\"SeldavexDesktopDownloadURL\":\"files/desktop.zip\",\"SeldavexDesktopSharedDownloadURL\":\"files/shared.zip\",\"SeldavexLauncherDownloadURL\":\"files/DrasaTraLauncher.exe\",\"SeldavexLauncherVersion\":\"1.2.3.4\",\"SeldavexDesktopVersion\":\"24.1.0.0\"}";

        [Fact]
        public async Task ReadsTheServedSettingsFile()
        {
            using (var folder = new TempFolder())
            {
                // The returned URI is the site address that the service is given and that relative
                // URLs resolve against.
                var site = folder.Serve("127.0.0.1");
                folder.WriteSiteFile("api/Clients/Version.txt", Encoding.UTF8.GetBytes(Settings));

                var settings = await new DrasaTraSettingsService(new HttpClient()).GetDrasaTraSettingsAsync(site);

                Assert.Equal(site, settings.SeldavexWebUri);
                // Checks that "files/desktop.zip" becomes the site URI joined with that path.
                Assert.Equal(new Uri(site, "files/desktop.zip"), settings.SeldavexDesktopDownloadUri);
                Assert.Equal(new Uri(site, "files/shared.zip"), settings.SeldavexDesktopSharedDownloadUri);
                Assert.Equal(new Uri(site, "files/DrasaTraLauncher.exe"), settings.SeldavexLauncherDownloadUri);
                Assert.Equal(VersionSeldavex.Parse("1.2.3.4"), settings.SeldavexLauncherVersion);
                Assert.Equal(VersionSeldavex.Parse("24.1.0.0"), settings.SeldavexDesktopVersion);
            }
        }

        [Fact]
        public async Task MissingFileThrowsAndIncompleteFileGivesNull()
        {
            using (var folder = new TempFolder())
            {
                var site = folder.Serve("127.0.0.1");
                var service = new DrasaTraSettingsService(new HttpClient());

                // No settings file exists yet, so the request fails and the service throws
                // VersionJsonException instead of returning null.
                await Assert.ThrowsAsync<DrasaTraSettingsService.VersionJsonException>(() => service.GetDrasaTraSettingsAsync(site));

                // Renaming one required key makes the file incomplete, and the service then
                // returns null rather than throwing.
                folder.WriteSiteFile("api/Clients/Version.txt", Encoding.UTF8.GetBytes(Settings.Replace("SeldavexDesktopDownloadURL", "Other")));
                Assert.Null(await service.GetDrasaTraSettingsAsync(site));
            }
        }

        [Fact]
        public async Task RemoteVersionIsCompatibleWhenThreePartsMatch()
        {
            using (var folder = new TempFolder())
            {
                var site = folder.Serve("127.0.0.1");
                folder.WriteSiteFile("api/Clients/Version.txt", Encoding.UTF8.GetBytes(Settings));
                var service = new DrasaTraSettingsService(new HttpClient());

                Assert.True(await service.IsRemoteVersionCompatible(site, VersionSeldavex.Parse("24.1.0.7")));
                Assert.False(await service.IsRemoteVersionCompatible(site, VersionSeldavex.Parse("24.1.1.0")));
            }
        }
    }
}
