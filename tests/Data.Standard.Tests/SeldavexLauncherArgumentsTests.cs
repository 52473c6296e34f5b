using System;
using Data.Standard.Models;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexLauncherArgumentsTests
    {
        [Theory]
        [InlineData("seldavex:url-example.org%7Cabc")]
        [InlineData("seldavex:open-Example.org%7CAbc")] // only the legacy second pass reads it, lowercased
        public void ReadsAddressAndTokenFromTheLink(string link)
        {
            var arguments = new SeldavexLauncherArguments(new[] { "DrasaTra.exe", link });

            Assert.False(arguments.NoArguments);
            Assert.Equal(new Uri("https://example.org/"), arguments.SeldavexInstallationUri);
            Assert.Equal("abc", arguments.SeldavexInstallationLoginToken);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("seldavex:url-a%20b")]
        [InlineData("other:url-example.org")]
        public void NoUsableLinkGivesNoArguments(string link)
        {
            var arguments = new SeldavexLauncherArguments(link == null ? new[] { "DrasaTra.exe" } : new[] { "DrasaTra.exe", link });

            Assert.True(arguments.NoArguments);
            Assert.Null(arguments.SeldavexInstallationUri);
        }
    }
}
