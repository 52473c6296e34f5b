/*
 * Tests the four-part version type. It covers parsing and formatting to a given depth, ordering
 * part by part, compatibility checks on three or two leading parts, and rejection of badly formed
 * text by TryParse.
 */
using Data.Standard.Models;
using Xunit;

namespace Data.Standard.Tests
{
    public class VersionSeldavexTests
    {
        [Fact]
        public void ParsesAndFormatsToDepth()
        {
            var version = VersionSeldavex.Parse("24.1.305.7");

            Assert.Equal("24.1.305.7", version.ToString());
            Assert.Equal("24", version.ToString(1));
            Assert.Equal("24.1", version.ToString(2));
            Assert.Equal("24.1.305", version.ToString(3));
            // Missing parts parse as zero, so "1.2" equals 1.2.0.0.
            Assert.Equal(new VersionSeldavex(1, 2, 0, 0), VersionSeldavex.Parse("1.2"));
            Assert.Equal("0.1.2.3", VersionSeldavex.Parse("0.1.2.3").ToString());
        }

        [Fact]
        public void OrdersByEachPartInTurn()
        {
            Assert.True(VersionSeldavex.Parse("1.2.3.4") < VersionSeldavex.Parse("1.10.0.0"));
            Assert.True(VersionSeldavex.Parse("1.2.10.0") > VersionSeldavex.Parse("1.2.9.99"));
            // CompareTo returns exactly -1, not just any negative value.
            Assert.Equal(-1, VersionSeldavex.Parse("1.2.3.4").CompareTo(VersionSeldavex.Parse("1.2.3.5")));
        }

        [Fact]
        public void CompatibilityComparesThreeOrTwoParts()
        {
            var version = VersionSeldavex.Parse("24.1.3.4");

            // Database compatibility needs the first three parts equal. The fourth part is
            // ignored, as with 9 against 4.
            Assert.True(version.IsDatabaseCompatible(VersionSeldavex.Parse("24.1.3.9")));
            Assert.False(version.IsDatabaseCompatible(VersionSeldavex.Parse("24.1.4.4")));
            // Same season release needs only the first two parts equal.
            Assert.True(version.IsSameSeasonRelease(VersionSeldavex.Parse("24.1.9.0")));
            Assert.False(version.IsSameSeasonRelease(VersionSeldavex.Parse("24.2.3.4")));
            Assert.True(VersionSeldavex.Parse("24.1.305.7") <= version.GetSeasonMax());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("abc")]
        [InlineData("1..2")]
        [InlineData("1.2.3.4.5")]
        [InlineData("100.1")]
        [InlineData("1.2.3.100")]
        public void TryParseRejectsBadText(string text)
        {
            Assert.False(VersionSeldavex.TryParse(text, out VersionSeldavex value));
            // A failed parse leaves the out value at zero.
            Assert.Equal(0, value.VersionLong);
        }
    }
}
