using System.Net;
using ELM.ViewModel.Config;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The universes page flags a universe whose IP lies outside the subnet of the card it is routed to.
    /// </summary>
    public class NicOptionTests
    {
        [Fact]
        public void OnlyAnAddressInTheCardsSubnetLeavesOnThatCard()
        {
            var nic = new NicOption { IpBytes = new byte[] { 10, 0, 1, 5 }, MaskBytes = new byte[] { 255, 255, 255, 0 } };

            Assert.True(nic.Contains(IPAddress.Parse("10.0.1.200")));
            Assert.False(nic.Contains(IPAddress.Parse("10.0.2.200")));
            // An IPv6 address never matches an IPv4 card.
            Assert.False(nic.Contains(IPAddress.Parse("fe80::1")));
        }
    }
}
