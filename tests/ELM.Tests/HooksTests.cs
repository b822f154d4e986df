/*
 * Checks that HooksProvider hands out one shared hooks object that accepts any Art-Net node and
 * supplies no update or release-notes URL.
 */
using LEDs.Hooks;
using Xunit;

namespace ELM.Tests
{
    public class HooksTests
    {
        [Fact]
        public void SharedHooksAcceptEveryArtNetNodeAndNameNoUrls()
        {
            Assert.Same(HooksProvider.Hooks, HooksProvider.Hooks);
            Assert.True(HooksProvider.Hooks.FilterArtNetNode("any", "node", "127.0.0.1"));
            Assert.Null(HooksProvider.Hooks.UpdateUrl);
            Assert.Null(HooksProvider.Hooks.ReleaseNotesUrl);
        }
    }
}
