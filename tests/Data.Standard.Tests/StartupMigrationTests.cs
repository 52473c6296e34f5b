/*
 * Tests the storage migrations run at startup against a temp folder. Upgrade turns the old
 * LastUsedInstalls.db into LastUsedInstalls.json and deletes the old file. Storage upgrade removes
 * Store and Extracted folders. Cleanup deletes per-host folders whose host no longer appears in
 * the JSON list.
 */
using System.IO;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class StartupMigrationTests
    {
        [Theory]
        [InlineData("{\"https://a.example.org/\":{\"Name\":\"a\",\"LastUsed\":\"2024-01-02T00:00:00\",\"URL\":\"https://a.example.org/\"}}", 1)]
        [InlineData("{\"https://a.example.org/\":{\"LastUsed\":\"2024-01-02T00:00:00\",\"URL\":\"https://a.example.org/\"}}", 0)]
        public void OldDatabaseFileBecomesJson(string oldText, int expectedCount)
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllText(folder.File("LastUsedInstalls.db"), oldText);

                LastUsedInstallationsService.Upgrade(folder.Path);

                // The old file must be gone after the upgrade, whatever the count.
                Assert.False(File.Exists(folder.File("LastUsedInstalls.db")));
                Assert.Equal(expectedCount, LastUsedInstallationsService.FromJson(File.ReadAllText(folder.File("LastUsedInstalls.json"))).Count);
            }
        }

        [Fact]
        public void UpgradeRemovesStoreAndExtractedFolders()
        {
            using (var folder = new TempFolder())
            {
                Directory.CreateDirectory(folder.File("Store"));
                Directory.CreateDirectory(folder.File("Extracted-1"));
                Directory.CreateDirectory(folder.File("Other"));

                // Store and Extracted-1 are removed. Other is kept, which shows that only those
                // folder names are targeted.
                SeldavexDesktopStorageService.Upgrade(folder.Path);

                Assert.Equal(new[] { folder.File("Other") }, Directory.GetDirectories(folder.Path));
            }
        }

        [Fact]
        public void CleanupDeletesReleaseFoldersOfForgottenHosts()
        {
            using (var folder = new TempFolder())
            {
                // Only the kept host is listed, keyed by its full URL, while the folders are named
                // by host alone.
                File.WriteAllText(folder.File("LastUsedInstalls.json"), "{\"https://kept.example.org/\":{\"Name\":\"kept\",\"URL\":\"https://kept.example.org/\"}}");
                foreach (var host in new[] { "kept.example.org", "gone.example.org" })
                {
                    Directory.CreateDirectory(folder.File(host));
                    // Each host folder gets an empty Seldavex.exe so it looks like a release
                    // folder.
                    File.WriteAllText(Path.Combine(folder.File(host), "Seldavex.exe"), "");
                }

                SeldavexDesktopStorageService.Startup_Cleanup(folder.Path);

                // Only kept.example.org survives, because gone.example.org is not in the list.
                Assert.Equal(new[] { folder.File("kept.example.org") }, Directory.GetDirectories(folder.Path));
            }
        }
    }
}
