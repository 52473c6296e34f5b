/*
 * Tests the launcher update service. One test classifies a served version against the running one.
 * The other downloads a launcher from a local loopback site. The download runs twice over a real
 * signed copy of Seldavex.exe, once as a bare exe and once wrapped in a zip. Both must give the
 * same bytes, whose signature is then refused.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Data.Standard.Models;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexLauncherUpdateServiceTests
    {
        /// <summary>
        /// The running version is 1.2.3.4. An equal or lower served version gives Good. A higher
        /// fourth part gives Patch, and a higher third part gives Major.
        /// </summary>
        [Theory]
        [InlineData("1.2.3.4", SeldavexLauncherUpdateStatus.Good)]
        [InlineData("1.2.3.1", SeldavexLauncherUpdateStatus.Good)]
        [InlineData("1.2.3.5", SeldavexLauncherUpdateStatus.Patch)]
        [InlineData("1.2.4.0", SeldavexLauncherUpdateStatus.Major)]
        public void UpdateStatusComparesRunningWithServedVersion(string served, SeldavexLauncherUpdateStatus expected)
        {
            var service = new SeldavexLauncherUpdateService(new HttpClient());

            Assert.Equal(expected, service.GetUpdateStatus(VersionSeldavex.Parse("1.2.3.4"), new DrasaTraSettings { SeldavexLauncherVersionString = served }));
        }

        [Fact]
        public async Task DownloadsTheServedLauncherButRefusesItsSignature()
        {
            using (var folder = new TempFolder())
            {
                var site = folder.Serve("127.0.0.1");
                // Signs with a throwaway self-signed certificate, so the bytes are genuinely
                // signed but by an unknown signer.
                folder.SignCopy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldavex.exe"), folder.File("launcher.exe"), "Test");
                var launcher = File.ReadAllBytes(folder.File("launcher.exe"));
                folder.WriteSiteFile("files/DrasaTraLauncher.exe", launcher);
                // The zip holds the same launcher bytes under the exe name.
                folder.WriteSiteFile("files/DrasaTraLauncher.zip", TempFolder.Zip(("DrasaTraLauncher.exe", launcher)));
                var service = new SeldavexLauncherUpdateService(new HttpClient());

                foreach (var name in new[] { "DrasaTraLauncher.exe", "DrasaTraLauncher.zip" })
                {
                    var response = await service.DownloadLauncher(new Uri(site, "files/" + name), folder.Path);

                    Assert.True(response.IsSuccess);
                    // The zip case must produce the unpacked exe bytes, not the archive itself.
                    Assert.Equal(launcher, File.ReadAllBytes(response.DownloadedFilePath));
                    // The download still succeeds even though verification fails, because its
                    // signer is not a trusted one.
                    Assert.False(UtilsVerifyFile.Verify(response.DownloadedFilePath).success);
                }
            }
        }
    }
}
