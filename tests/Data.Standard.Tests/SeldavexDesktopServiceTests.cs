/*
 * End-to-end tests of SeldavexDesktopService using a real HttpClient, a folder served on two
 * loopback hosts and a signed copy of Seldavex.exe whose thumbprint the served settings pin. They
 * check that the download unpacks into a cache folder named after the web host, reports progress
 * and records the installation. They also check that unsigned executables and zip entries escaping
 * the folder are refused without leaving a release folder, and that starting passes the token,
 * writes the configuration and rechecks the executable's signature. ServeSite, DesktopService and
 * ServeSignedDesktop build these pieces in that order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Data.Standard.Models;
using Data.Standard.Services;
using Microsoft.Extensions.Options;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexDesktopServiceTests
    {
        /// <summary>
        /// The unsigned executable beside the test binaries; once started it is expected to write
        /// its arguments to started.txt beside itself, which the start test reads.
        /// </summary>
        private static readonly string StandIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldavex.exe");

        /// <summary>
        /// Serves settings that pin the thumbprint and name a desktop zip on another loopback host
        /// (the test writes it to files/desktop.zip), a shared zip, and gives the settings as read.
        /// </summary>
        private static async Task<DrasaTraSettings> ServeSite(TempFolder folder, string thumbprint)
        {
            var site = folder.Serve("127.0.0.1", "127.0.0.2");
            // UriBuilder keeps the site's scheme and port and swaps only the host and path.
            var desktopZip = new UriBuilder(site) { Host = "127.0.0.2", Path = "files/desktop.zip" }.Uri;
            // The desktop URL is absolute and the other URLs are relative; CertificateFingerprints
            // carries the one thumbprint the desktop must be signed with.
            folder.WriteSiteFile("api/Clients/Version.txt", Encoding.UTF8.GetBytes(
                $"{{\"SeldavexDesktopDownloadURL\":\"{desktopZip}\",\"SeldavexDesktopSharedDownloadURL\":\"files/shared.zip\",\"SeldavexLauncherDownloadURL\":\"files/DrasaTraLauncher.exe\"," +
                $"\"SeldavexLauncherVersion\":\"1.0.0.0\",\"SeldavexDesktopVersion\":\"24.1.0.0\",\"CertificateFingerprints\":[\"{thumbprint}\"]}}"));
            folder.WriteSiteFile("files/shared.zip", TempFolder.Zip(("Shared/readme.txt", Encoding.UTF8.GetBytes("shared"))));
            // The settings are read back through the service, so the URLs are resolved as they are
            // in normal use.
            return await new DrasaTraSettingsService(new HttpClient()).GetDrasaTraSettingsAsync(site);
        }

        private static SeldavexDesktopService DesktopService(TempFolder folder, out LastUsedInstallationsService lastUsed)
        {
            // The cache folder exists before the services use it, and the same options and
            // last-used service are shared so that a download records the installation where the
            // test can see it.
            Directory.CreateDirectory(folder.File("cache"));
            var options = Options.Create(new ApplicationOptions { CacheDirectoryPath = folder.File("cache") });
            lastUsed = new LastUsedInstallationsService(options);
            return new SeldavexDesktopService(new HttpClient(), new SeldavexDesktopStorageService(options, lastUsed), lastUsed);
        }

        private static async Task<(DrasaTraSettings, SeldavexDesktopService, LastUsedInstallationsService)> ServeSignedDesktop(TempFolder folder)
        {
            // The return value of SignCopy serves as the pinned thumbprint, so the signed copy
            // matches the pin in the served settings.
            var settings = await ServeSite(folder, folder.SignCopy(StandIn, folder.File("Seldavex.exe"), "Test"));
            // The signed copy goes into the zip under the name Seldavex.exe.
            folder.WriteSiteFile("files/desktop.zip", TempFolder.Zip(("Seldavex.exe", File.ReadAllBytes(folder.File("Seldavex.exe")))));
            return (settings, DesktopService(folder, out var lastUsed), lastUsed);
        }

        [Fact]
        public async Task DownloadsAndUnpacksTheDesktopIntoTheWebHostsFolder()
        {
            using (var folder = new TempFolder())
            {
                var (settings, desktop, lastUsed) = await ServeSignedDesktop(folder);
                // A concurrent queue collects the reports because progress callbacks may arrive on
                // other threads.
                var reported = new ConcurrentQueue<float>();
                var progress = new ProgressWithText<float>(reported.Enqueue, "Waiting");

                await desktop.DownloadSeldavexDesktop(settings, progress);

                var releaseFolder = Path.Combine(folder.File("cache"), "127.0.0.1");
                Assert.True(File.Exists(Path.Combine(releaseFolder, "Seldavex.exe")));
                Assert.Equal("shared", File.ReadAllText(Path.Combine(releaseFolder, "Shared", "readme.txt")));
                Assert.Contains(settings.SeldavexWebUri.ToString(), lastUsed.GetLastRunInstallations().Keys);
                // Progress reports can still arrive after the await returns, so the loop waits up
                // to 50 × 100 ms = 5 s for the final 1f.
                for (int i = 0; i < 50 && !reported.Contains(1f); i++)
                {
                    await Task.Delay(100);
                }
                Assert.Contains(1f, reported);
                Assert.Equal("Finished", progress.ProgressText);

                Assert.False(desktop.ShouldDownloadDesktop(settings));
                settings.SeldavexDesktopVersion = VersionSeldavex.Parse("24.2.0.0");
                Assert.True(desktop.ShouldDownloadDesktop(settings));
            }
        }

        [Fact]
        public async Task RefusesAnUnsignedDesktopAndAnEntryOutsideTheFolder()
        {
            using (var folder = new TempFolder())
            {
                // The desktop here is unsigned, so verification stops at NotSigned and the pinned
                // thumbprint is never compared.
                var settings = await ServeSite(folder, "435E4C426587C21DF0A0D26A67459F9163E48AFF");
                var desktop = DesktopService(folder, out _);

                // Both spellings are refused, so the executable is expected to be recognised
                // regardless of letter case.
                foreach (var name in new[] { "Seldavex.exe", "Seldavex.EXE" })
                {
                    folder.WriteSiteFile("files/desktop.zip", TempFolder.Zip((name, File.ReadAllBytes(StandIn))));
                    var refused = await Assert.ThrowsAsync<SeldavexFileVerificationException>(() => desktop.DownloadSeldavexDesktop(settings));
                    Assert.Equal(VerifyAuthenticode.VerifyAuthenticodeResult.NotSigned, refused.Result);
                    // A refused download must leave no release folder behind.
                    Assert.False(Directory.Exists(Path.Combine(folder.File("cache"), "127.0.0.1")));
                }

                // The entry "../x.txt" would land beside the release folder; the service must
                // throw InvalidDataException and write nothing.
                folder.WriteSiteFile("files/desktop.zip", TempFolder.Zip(("../x.txt", new byte[] { 1 })));
                await Assert.ThrowsAsync<InvalidDataException>(() => desktop.DownloadSeldavexDesktop(settings));
                Assert.False(File.Exists(Path.Combine(folder.File("cache"), "x.txt")));
                Assert.False(Directory.Exists(Path.Combine(folder.File("cache"), "127.0.0.1")));
            }
        }

        [Fact]
        public async Task StartsTheSignedDesktopWithTokenAndConfiguration()
        {
            using (var folder = new TempFolder())
            {
                var (settings, desktop, lastUsed) = await ServeSignedDesktop(folder);
                await desktop.DownloadSeldavexDesktop(settings);
                var releaseFolder = Path.Combine(folder.File("cache"), "127.0.0.1");
                // The date is set far back so that the later assertion shows that starting the
                // desktop stamped a newer one.
                lastUsed.UpdateLastRunDate(settings.SeldavexWebUri, new DateTime(2000, 1, 1));

                using (var process = desktop.StartSeldavexDesktop(settings, "abc"))
                {
                    // The started process writes its file and exits; 30 s bounds the wait.
                    Assert.True(process.WaitForExit(30000));
                }

                // The login token reaches the desktop as the single argument "/RefreshToken:abc".
                Assert.Equal("/RefreshToken:abc", File.ReadAllText(Path.Combine(releaseFolder, "started.txt")));
                var configuration = new XmlDocument();
                configuration.Load(Path.Combine(releaseFolder, "Customizations", "seldavex.xml"));
                Assert.Equal("http://127.0.0.1", configuration.SelectSingleNode("/configuration/DatabaseConnection/ProxyBaseUrl").InnerText);
                Assert.Equal(Path.Combine(folder.File("cache"), "CrashLog"), configuration.SelectSingleNode("/configuration/LogSettings/ClientLogDirectory").InnerText);
                Assert.True(lastUsed.GetLastRunInstallations()[settings.SeldavexWebUri.ToString()].LastUsed > new DateTime(2000, 1, 1));

                File.Delete(Path.Combine(releaseFolder, "started.txt"));
                var changed = File.ReadAllBytes(Path.Combine(releaseFolder, "Seldavex.exe"));
                // Flipping one bit a third of the way into the file breaks the signed digest, so
                // the next start must fail verification.
                changed[changed.Length / 3] ^= 1;
                File.WriteAllBytes(Path.Combine(releaseFolder, "Seldavex.exe"), changed);
                Assert.Throws<SeldavexFileVerificationException>(() => desktop.StartSeldavexDesktop(settings, "abc"));
                // The pause gives a wrongly started process time to write started.txt, so its
                // absence shows that nothing ran.
                await Task.Delay(500);
                Assert.False(File.Exists(Path.Combine(releaseFolder, "started.txt")));
            }
        }
    }
}
