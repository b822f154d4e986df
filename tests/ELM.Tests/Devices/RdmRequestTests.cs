/*
 * Checks how RdmRequestBroker ends a pending RDM request: a NACK reply becomes RdmNackException
 * with its reason, and no reply within the timeout becomes RdmTimeoutException with the device's
 * UID. Both tests also check that no request is left pending afterwards.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Acn.Rdm;
using Acn.Rdm.Packets.Management;
using ELM.Model.Devices;
using Xunit;

namespace ELM.Tests.Devices
{
    public class RdmRequestTests
    {
        private static readonly RdmUid s_uid = new RdmUid(RdmInterop.SimulatorManufacturerId, 0x42);
        private static readonly IPEndPoint s_gateway = new IPEndPoint(IPAddress.Loopback, 6454);

        [Fact]
        public async Task NackComesBackAsNackException()
        {
            // Declared first so the send callback can reach the broker it is handed to.
            RdmRequestBroker broker = null;
            // The device answers the request at once with a NACK, as the ingest path hands it on.
            broker = new RdmRequestBroker((bytes, ep) =>
            {
                var nack = new RdmNack { Reason = NackReason.WriteProtect };
                nack.Header.Command = RdmCommands.GetCommandResponse;
                nack.Header.SourceId = RdmInterop.ToAcnUid(s_uid);
                nack.Header.ParameterId = RdmParameters.DeviceInfo;
                nack.Header.PortOrResponseType = 2;
                // The reply is fed back from inside the send callback, and TryComplete must return
                // true, meaning it matched the pending request.
                Assert.True(broker.TryComplete(nack, ep));
            });

            var ex = await Assert.ThrowsAsync<RdmNackException>(() =>
                broker.SendAndAwaitAsync(s_uid, RdmParameters.DeviceInfo, new byte[1], s_gateway, TimeSpan.FromSeconds(5), CancellationToken.None));
            Assert.Equal(NackReason.WriteProtect, ex.Reason);
            Assert.Equal(0, broker.PendingCount);
        }

        [Fact]
        public async Task SilenceComesBackAsTimeoutException()
        {
            // A send that does nothing and a second delegate that completes at once, so only the
            // 200 ms timeout can end the wait.
            var broker = new RdmRequestBroker((bytes, ep) => { }, (t, ct) => Task.CompletedTask);

            var ex = await Assert.ThrowsAsync<RdmTimeoutException>(() =>
                broker.SendAndAwaitAsync(s_uid, RdmParameters.SensorValue, new byte[1], s_gateway, TimeSpan.FromMilliseconds(200), CancellationToken.None));
            Assert.Equal(s_uid, ex.Uid);
            Assert.Equal(0, broker.PendingCount);
        }
    }
}
