using System.Net.Http;
using Data.Standard.Models;
using Data.Standard.Services;
using Xunit;

namespace Data.Standard.Tests
{
    public class SeldavexLauncherUpdateServiceTests
    {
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
    }
}
