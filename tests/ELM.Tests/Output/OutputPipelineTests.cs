// Waits: LEDWriter, IPacketSource, ISyncSource, OutputRoute and ILicenceOutputTarget live in Model/Media/ELM.cs, and OutputGate needs ELMLicensing's EnforcementAnchorAttribute visible to ELM. Rename to .cs once they build.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELM.Model;
using ELM.Model.Output;
using ELM.Model.Output.Transport;
using Xunit;
using static ELM.Model.Constants;

namespace ELM.Tests.Output
{
    /// <summary>
    /// Pixels go through their LED writer into universe buffers and out through the transport.
    /// </summary>
    public class OutputPipelineTests
    {
        /// <summary>
        /// Two universe buffers with a one-byte header, so channel n sits at index n + 1 in Buffer;
        /// the writer tests read their slices one past the channel.
        /// </summary>
        private static UniverseBuffer[] twoUniverses()
        {
            return new[] { new UniverseBuffer(new byte[1]), new UniverseBuffer(new byte[1]) };
        }

        [Fact]
        public void EightBitWriterPutsBytesInItsOrderAndAStripContinuesInTheNextUniverse()
        {
            UniverseBuffer[] buffers = twoUniverses();
            // The last whole pixel of universe 0 starts at 509; the next pixel opens universe 1.
            var addresses = new[] { new DMXAddress(0, 509), new DMXAddress(1, 0) };
            var pixels = new[] { new RGB(1, 2, 3), new RGB(4, 5, 6) };

            new GRBLEDWriter().write(buffers, addresses, pixels);

            // Channel 509 sits at index 510 after the header. GRB order writes green 2 first, then
            // red 1 and blue 3.
            Assert.Equal(new byte[] { 2, 1, 3 }, buffers[0].Buffer[510..513]);
            // The second pixel, at channel 0 of universe 1, lands at indices 1 to 3 in the same G,
            // R, B order.
            Assert.Equal(new byte[] { 5, 4, 6 }, buffers[1].Buffer[1..4]);
        }

        [Fact]
        public void SixteenBitWriterScalesFullByteToFullWordHighByteFirst()
        {
            UniverseBuffer[] buffers = twoUniverses();
            var writer = new BGR16LEDWriter();

            // The trailing floats are gains; at 1 the bytes are only widened. BGR order puts blue
            // 128 first, then green 0, then red 255, each as two bytes with the high byte first.
            // Red gives 255 × 257 = 65535, which is FF FF.
            writer.write(buffers, new[] { new DMXAddress(0, 0) }, new[] { new RGB(255, 0, 128) }, 1f, 1f, 1f);

            Assert.True(writer.SupportColorMult);
            // 128 * 257 = 32896 = 0x8080.
            Assert.Equal(new byte[] { 0x80, 0x80, 0, 0, 0xFF, 0xFF }, buffers[0].Buffer[1..7]);
        }

        [Fact]
        public void SixteenBitWhiteWriterHoldsAGainAboveOneAtFullOutput()
        {
            UniverseBuffer[] buffers = twoUniverses();

            // Red 255 with a gain of 1.2 would go past 65535; the writer holds it at full output,
            // FF FF.
            new RGBW16LEDWriter().write(buffers, new[] { new DMXAddress(0, 0) }, new[] { new RGB(255, 0, 0) }, 1.2f, 1f, 1f);

            Assert.Equal(new byte[] { 0xFF, 0xFF }, buffers[0].Buffer[1..3]);
        }

        [Fact]
        public void WhiteWritersSendTheSharedWhiteInItsChannel()
        {
            UniverseBuffer[] buffers = twoUniverses();
            var address = new[] { new DMXAddress(0, 0) };

            // Full white goes wholly into the W channel with R, G and B at 0, since the white
            // shared by all three is moved into W.
            new RGBWLEDWriter().write(buffers, address, new[] { new RGB(255, 255, 255) });
            Assert.Equal(new byte[] { 0, 0, 0, 255 }, buffers[0].Buffer[1..5]);

            // WRGB puts W first. Pure red has no shared white, so W is 0 and red lands in the
            // second channel.
            new WRGBLEDWriter().write(buffers, address, new[] { new RGB(255, 0, 0) });
            Assert.Equal(new byte[] { 0, 255, 0, 0 }, buffers[0].Buffer[1..5]);
        }

        /// <summary>
        /// Packet source that writes its tag into the first byte and reports 3 bytes written. It
        /// counts OnWritten calls with Interlocked because the test thread reads the count after
        /// the transport has sent.
        /// </summary>
        private sealed class Source : IPacketSource
        {
            public int Stamped;
            public int Write(object tag, byte[] destination) { destination[0] = (byte)(int)tag; return 3; }
            public void OnWritten(object tag, byte[] destination, int written) { Interlocked.Increment(ref Stamped); }
            public void OnError(object tag, Exception error) { }
        }

        /// <summary>
        /// Records which card a sync was requested for and sets Done, which the test waits on
        /// before checking the card.
        /// </summary>
        private sealed class SyncSource : ISyncSource
        {
            public string Card;
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public void Sync(string card) { Card = card; Done.Set(); }
        }

        [Fact]
        public void TransportSendsTheFramesPacketsToTheRouteThenTheCardsSync()
        {
            // Receiver on a free loopback port. The 2 s receive timeout makes a missing datagram
            // fail the test instead of hanging it.
            using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            receiver.Client.ReceiveTimeout = 2000;
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The route sends over the test's own socket to the receiver's serialized endpoint.
            var route = new OutputRoute
            {
                CardKey = "card",
                CardLabel = "127.0.0.1",
                Sender = new SocketDatagramSender(socket),
                Destination = receiver.Client.LocalEndPoint.Serialize(),
            };
            using var transport = new OutputTransport(_ => 2);
            var source = new Source();
            var sync = new SyncSource();

            // Packets and the sync request are queued between BeginFrame and EndFrame. EndFrame
            // hands the frame off: the two packets go to the route, then the card's sync.
            transport.BeginFrame();
            transport.Enqueue(route, 0, source, 7);
            transport.Enqueue(route, 1, source, 8);
            transport.RequestSync("card", sync);
            transport.EndFrame();

            IPEndPoint from = null;
            byte[] first = receiver.Receive(ref from);
            byte[] second = receiver.Receive(ref from);
            // Each datagram is as long as the 3 bytes Source.Write reported.
            Assert.Equal(3, first.Length);
            // Arrival order is not fixed, so the tags 7 and 8 in the first bytes are checked by
            // their sum, 15.
            Assert.Equal(15, first[0] + second[0]);
            Assert.True(sync.Done.Wait(2000));
            Assert.Equal("card", sync.Card);
            // Each packet sent gets one OnWritten call.
            Assert.Equal(2, source.Stamped);
        }

        /// <summary>
        /// Records what the gate asks of the output: blackout, a cap to some universe count, or
        /// clearing the cap marks.
        /// </summary>
        private sealed class Target : ILicenceOutputTarget
        {
            public int InUse;
            public int CappedTo = -1;
            public bool BlackedOut, Cleared;
            public int NbUniversesInUse() { return InUse; }
            public void blackoutAllUniverses() { BlackedOut = true; }
            public void capUniverseOutput(int maxUniverses) { CappedTo = maxUniverses; }
            public void clearLicenceCapMarks() { Cleared = true; }
        }

        /// <summary>
        /// Going by the test's name, the second flag marks a demo and the third its time being up.
        /// With the third flag false nothing is blacked out; with it true the output is blacked
        /// out. Neither case caps the output, though 40 universes are in use against an allowance
        /// of 2.
        /// </summary>
        [Fact]
        public void DemoBlacksOutOnlyOnceItsTimeIsUpAndNeverCaps()
        {
            var target = new Target { InUse = 40 };
            Assert.False(OutputGate.Create(true, true, false, 2, false).IsUniverseCapReached(target));
            Assert.False(target.BlackedOut);

            Assert.False(OutputGate.Create(true, true, true, 2, false).IsUniverseCapReached(target));
            Assert.True(target.BlackedOut);
            Assert.Equal(-1, target.CappedTo);
        }

        /// <summary>
        /// With an allowance of 8, using 8 universes is not over the cap and the cap marks are
        /// cleared. Using 9 is capped back to 8. With the first flag false, even 1 universe in use
        /// is capped to 0.
        /// </summary>
        [Fact]
        public void CapHoldsOnlyAboveTheAllowanceAndNoGrantCapsToZero()
        {
            var atCap = new Target { InUse = 8 };
            Assert.False(OutputGate.Create(true, false, false, 8, false).IsUniverseCapReached(atCap));
            Assert.True(atCap.Cleared);

            var over = new Target { InUse = 9 };
            Assert.True(OutputGate.Create(true, false, false, 8, false).IsUniverseCapReached(over));
            Assert.Equal(8, over.CappedTo);

            var locked = new Target { InUse = 1 };
            Assert.True(OutputGate.Create(false, false, false, 8, false).IsUniverseCapReached(locked));
            Assert.Equal(0, locked.CappedTo);
        }
    }
}
