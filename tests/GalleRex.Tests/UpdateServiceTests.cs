/*
 * IsNewer accepts only a plain version string above AppInfo.Version, refusing both the current
 * version and a version with a suffix.
 */
using Xunit;

namespace GalleRex.Tests
{
    public class UpdateServiceTests
    {
        [Fact]
        public void OffersOnlyAWellFormedNewerVersion()
        {
            Assert.True(UpdateService.IsNewer("99.0.0"));
            Assert.False(UpdateService.IsNewer(AppInfo.Version));
            Assert.False(UpdateService.IsNewer("99.1.18-win7"));
        }
    }
}
