using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Devices.DeviceManager;
using StormGateway;
using Xunit;

namespace ELM.Tests.Devices
{
    public class GatewayConfigTests
    {
        [Fact]
        public async Task ConfigTransactionWritesTheGatewaysSettingsAndReboots()
        {
            // Seeded with the comma form of an address and ten per-port universes, so the job must
            // replace existing values.
            using var gateway = new StormGatewayStandIn(new Dictionary<string, string>
            {
                ["StaticIpAddress"] = "10,0,0,5",
                ["UniverseNum"] = "0,1,2,3,4,5,6,7,8,9",
            });
            using var driver = new StormHttpDriver();
            // The job the configuration queue runs for one gateway row of an applied plan.
            var job = new StormConfigTransaction(driver, "gw-1", gateway.Host, new[]
            {
                new KeyValuePair<string, string>("StaticIpAddress", StormConfigCodec.IpDottedToComma("10.0.0.21")),
                new KeyValuePair<string, string>("UniverseNum", "10,11,12,13,14,15,16,17,18,19"),
            }, true);

            await job.ExecuteAsync(CancellationToken.None);

            // Read back only after the job has returned, so its writes must have landed by then.
            IReadOnlyDictionary<string, string> read = await driver.ReadConfigAsync(gateway.Host, CancellationToken.None);
            Assert.Equal("10.0.0.21", StormConfigCodec.IpCommaToDotted(read["StaticIpAddress"]));
            // Port index 2 of the new list 10 to 19 is 12.
            Assert.Equal("12", StormConfigCodec.SplitPerPort(read["UniverseNum"])[2]);
            Assert.Equal(new[] { StormConfigCodec.RebootCommand }, gateway.Commands);
        }

        [Fact]
        public async Task RefusedRequestComesBackAsStormApiException()
        {
            using var gateway = new StormGatewayStandIn(new Dictionary<string, string>());
            using var driver = new StormHttpDriver();
            var ex = await Assert.ThrowsAsync<StormApiException>(() =>
                driver.ReadConfigAsync(gateway.Host + "/missing", CancellationToken.None));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, ex.Status);
        }
    }
}
