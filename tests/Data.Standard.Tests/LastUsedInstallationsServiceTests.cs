/*
 * Tests that LastUsedInstallationsService keeps installations in LastUsedInstalls.json under the
 * cache directory, so a fresh instance reads what another one wrote, and that FromJson drops
 * entries lacking a URL.
 */
using System;
using System.IO;
using Data.Standard.Models;
using Data.Standard.Services;
using Microsoft.Extensions.Options;
using Xunit;

namespace Data.Standard.Tests
{
    public class LastUsedInstallationsServiceTests
    {
        [Fact]
        public void RemembersInstallationsInTheJsonFile()
        {
            using (var folder = new TempFolder())
            {
                var options = Options.Create(new ApplicationOptions { CacheDirectoryPath = folder.Path });
                var service = new LastUsedInstallationsService(options);

                // Added from settings alone, the entry is keyed by the URI text and named after
                // the host, "a.example.org".
                service.AddOrUpdate(new DrasaTraSettings { SeldavexWebUri = new Uri("https://a.example.org/") });
                service.AddOrUpdate(new LastRunInstallation { Name = "B", URL = new Uri("https://b.example.org/"), LastUsed = new DateTime(2020, 1, 1) });
                // Overwrites the LastUsed value that was given when B was added.
                service.UpdateLastRunDate(new Uri("https://b.example.org/"), new DateTime(2024, 5, 6));

                // A second instance is used so that the assertions see what was written to the
                // file, not what was held in memory.
                var installations = new LastUsedInstallationsService(options).GetLastRunInstallations();

                Assert.True(File.Exists(folder.File("LastUsedInstalls.json")));
                Assert.Equal(2, installations.Count);
                Assert.Equal("a.example.org", installations["https://a.example.org/"].Name);
                Assert.Equal(new Uri("https://a.example.org/"), installations["https://a.example.org/"].URL);
                Assert.Equal(new DateTime(2024, 5, 6), installations["https://b.example.org/"].LastUsed);
            }
        }

        [Fact]
        public void FromJsonDropsEntriesWithoutUrl()
        {
            // Entry x has no URL and is dropped; the keys are the JSON property names, leaving
            // only "y".
            var installations = LastUsedInstallationsService.FromJson("{\"x\":{\"Name\":\"x\"},\"y\":{\"Name\":\"y\",\"URL\":\"https://y.example.org/\"}}");

            Assert.Equal(new[] { "y" }, installations.Keys);
        }
    }
}
