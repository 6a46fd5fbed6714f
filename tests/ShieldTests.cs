/*
 * Checks the native blocker through LanmezaShield. One test requires the library to load, and a
 * theory passes URLs whose hosts do or do not match a listed domain.
 */
using DorriRo.Interop;
using Xunit;

namespace DorriRo.Tests
{
    /// <summary>
    /// Runs against the native library built from adblocker/ and copied beside the tests.
    /// </summary>
    public class ShieldTests
    {
        private readonly LanmezaShield _shield = new();

        /// <summary>
        /// Needed because ShouldBlock returns false when the library is missing, which would let
        /// every false case pass unchecked.
        /// </summary>
        [Fact]
        public void NativeLibraryIsLoaded() => Assert.True(_shield.IsAvailable);

        /// <summary>
        /// Matching is by host on whole labels: case, userinfo, port and path are ignored, while a
        /// name in the query, inside a longer label or followed by another domain is not blocked.
        /// </summary>
        [Theory]
        [InlineData("https://doubleclick.net/", true)]
        [InlineData("https://ads.doubleclick.net/pixel?id=1", true)]
        [InlineData("HTTP://User:Pw@Stats.Google-Analytics.COM:8443/collect", true)]
        [InlineData("https://example.com/?ref=doubleclick.net", false)]
        [InlineData("https://notdoubleclick.net/", false)]
        [InlineData("https://doubleclick.net.example.com/", false)]
        [InlineData("", false)]
        [InlineData("https://", false)]
        public void BlocksTrackerHostsOnLabelBoundaries(string url, bool blocked) =>
            Assert.Equal(blocked, _shield.ShouldBlock(url));
    }
}
