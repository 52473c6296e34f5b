/*
 * Checks how launcher arguments are parsed from a seldavex link that follows the program path. The
 * tests cover reading the installation address and login token, leaving the token out of the log,
 * and reporting no arguments when the link is missing or unusable. The logging test redirects a
 * static log folder. It relies on tests in the assembly running one at a time.
 */
using System;
using System.IO;
using Data.Standard.Models;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexLauncherArgumentsTests
    {
        [Theory]
        [InlineData("seldavex:url-example.org%7Cabc", "abc")]
        [InlineData("seldavex:open-Example.org%7CAbc", "Abc")] // only the legacy second pass reads it
        public void ReadsAddressAndTokenFromTheLink(string link, string token)
        {
            // The first element stands for the program path, and the link follows it as the second
            // argument.
            var arguments = new SeldavexLauncherArguments(new[] { "DrasaTra.exe", link });

            Assert.False(arguments.NoArguments);
            // Either prefix, "url-" or "open-", yields the same https root address.
            Assert.Equal(new Uri("https://example.org/"), arguments.SeldavexInstallationUri);
            Assert.Equal(token, arguments.SeldavexInstallationLoginToken);
        }

        [Fact]
        public void LogsTheAddressButNotTheToken()
        {
            using (var folder = new TempFolder())
            {
                // This is static state, so it is reset in finally. Otherwise later tests would log
                // into a folder that has already been deleted.
                Logger.FallbackLogFolder = folder.Path;
                try
                {
                    new SeldavexLauncherArguments(new[] { "DrasaTra.exe", "seldavex:url-example.org%7Csecret" });

                    var log = File.ReadAllText(folder.File("Log.txt"));
                    Assert.Contains("url-example.org", log);
                    // The token must not appear anywhere in the log, though the part of the link
                    // before it does.
                    Assert.DoesNotContain("secret", log);
                }
                finally
                {
                    Logger.FallbackLogFolder = null;
                }
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("seldavex:url-a%20b")]
        [InlineData("other:url-example.org")]
        public void NoUsableLinkGivesNoArguments(string link)
        {
            // A null case passes only the program path, so there is no link at all.
            var arguments = new SeldavexLauncherArguments(link == null ? new[] { "DrasaTra.exe" } : new[] { "DrasaTra.exe", link });

            Assert.True(arguments.NoArguments);
            Assert.Null(arguments.SeldavexInstallationUri);
        }
    }
}
