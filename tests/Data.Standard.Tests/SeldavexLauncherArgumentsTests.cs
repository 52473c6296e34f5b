using System;
using Data.Standard.Models;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexLauncherArgumentsTests
    {
        [Fact]
        public void ReadsAddressAndTokenFromTheLink()
        {
            var arguments = new SeldavexLauncherArguments(new[] { "DrasaTra.exe", "seldavex:url-example.org%7Cabc" });

            Assert.False(arguments.NoArguments);
            Assert.Equal(new Uri("https://example.org/"), arguments.SeldavexInstallationUri);
            Assert.Equal("abc", arguments.SeldavexInstallationLoginToken);
        }

        [Fact]
        public void LegacyPassReadsALinkWithoutUrlPrefixAndLowercasesIt()
        {
            var arguments = new SeldavexLauncherArguments(new[] { "DrasaTra.exe", "seldavex:open-Example.org%7CAbc" });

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
