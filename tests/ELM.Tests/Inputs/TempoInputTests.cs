/*
 * Drives MasterTempo from each of its inputs: tap timing, a MIDI clock, and OS2L messages sent
 * over a loopback TCP connection. Every test wires a fresh MidiManager and OS2LManager through
 * setManager before touching the tempo. The OS2L tests pick a free port, start the manager,
 * connect with retries, write raw JSON objects back to back, and poll with waitFor because the
 * messages are handled after the write has returned.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ELM.Model.Midi;
using ELM.Model.OS2L;
using ELM.Model.Sequences;
using Xunit;

namespace ELM.Tests.Inputs
{
    public class TempoInputTests
    {
        [Fact]
        public void TappingSetsTheMasterTempo()
        {
            // Joined as Console joins it: the master tempo follows its tap-tempo provider.
            using var tempo = new MasterTempo();
            tempo.setManager(new MidiManager(), new OS2LManager());

            tempo.Tap();
            Thread.Sleep(750);
            tempo.Tap();

            // Two taps 750 ms apart are 80 BPM (the default is 120); the sleep may run long.
            Assert.InRange(tempo.BPM, 50.0, 80.5);
        }

        [Fact]
        public void ADoubleTapLeavesTheTempo()
        {
            using var tempo = new MasterTempo();
            tempo.setManager(new MidiManager(), new OS2LManager());

            // The second tap comes well within the 500 ms minimum span of a tap series.
            tempo.Tap();
            tempo.Tap();

            Assert.Equal(MasterTempo.DefaultBpm, tempo.BPM);
        }

        [Fact]
        public void MidiClockDrivesTheMasterTempo()
        {
            var midi = new MidiManager();
            using var tempo = new MasterTempo();
            tempo.setManager(midi, new OS2LManager());
            // The MIDI manager is set to 100 BPM before the source switch, and the switch alone
            // makes the master tempo report it at once.
            midi.setBPM(100, 0, null);

            tempo.Source = MasterTempo.ETempoSource.MidiClock;
            Assert.Equal(100.0, tempo.BPM);

            // Once running, a clock beat carries the clock's new tempo over.
            tempo.Tap();
            midi.setBPM(140, 0, null);
            midi.setBeatPosition(0, 0, isBeat: true);
            Assert.Equal(140.0, tempo.BPM);
        }

        [Fact]
        public void OS2LBeatSetsTheTempoAndAButtonArrivesAsAMessage()
        {
            // A free port is chosen before start because the manager listens on Port once started.
            var os2l = new OS2LManager { Port = LoopbackPort.Free() };
            using var tempo = new MasterTempo();
            tempo.setManager(new MidiManager(), os2l);
            tempo.Source = MasterTempo.ETempoSource.OS2L;
            tempo.Tap();
            OS2LManager.MessageInfo button = null;
            // The handler keeps the last message it receives; the test checks it only after both
            // the button and the tempo have arrived.
            os2l.OnMessageReceived += (s, m) => button = m;
            os2l.start();
            try
            {
                using var client = connect(os2l.Port);
                // A broken object is skipped and the stream goes on with the next one.
                string sent = "{\"type\":\"BPM\",\"bpm\":}"
                    + "{\"type\":\"BPM\",\"running\":true,\"beat\":1,\"bpm\":128.0}"
                    + "{\"type\":\"BUTTON\",\"name\":\"strobe\",\"page\":\"fx\",\"state\":\"PRESSED\"}";
                client.GetStream().Write(Encoding.ASCII.GetBytes(sent));

                // Both conditions are polled together; 128.0 comes from the second object, since
                // the first one is malformed and skipped.
                Assert.True(waitFor(() => button != null && tempo.BPM == 128.0));
                Assert.Equal(OS2LManager.MessageType.btn, button.type);
                Assert.Equal("strobe", button.name);
                Assert.Equal("fx", button.page);
                // The PRESSED state string arrives as true.
                Assert.True(button.state);
            }
            finally
            {
                os2l.stop();
            }
        }

        [Fact]
        public void OS2LFirstBeatRestartsTheBeatCount()
        {
            var os2l = new OS2LManager { Port = LoopbackPort.Free() };
            using var tempo = new MasterTempo();
            tempo.setManager(new MidiManager(), os2l);
            tempo.Source = MasterTempo.ETempoSource.OS2L;
            tempo.Tap();
            os2l.start();
            try
            {
                using var client = connect(os2l.Port);
                int beatNumber = -1;
                // The out argument writes the captured beatNumber, and because && short-circuits,
                // beatNumber is compared only after evaluteIsBeat has reported a beat.
                Func<bool> beatArrived = () => tempo.Provider.evaluteIsBeat(out beatNumber);
                client.GetStream().Write(Encoding.ASCII.GetBytes("{\"type\":\"BPM\",\"running\":true,\"beat\":2}{\"type\":\"BPM\",\"running\":true,\"beat\":3}"));
                // Waits for a beat reported with number 1 after the host's beats 2 and 3 have been
                // sent.
                Assert.True(waitFor(() => beatArrived() && beatNumber == 1));

                // Beat 1 of a running host starts the sequence again, as a MIDI clock start does.
                client.GetStream().Write(Encoding.ASCII.GetBytes("{\"type\":\"BPM\",\"running\":true,\"beat\":1}"));
                Assert.True(waitFor(beatArrived));
                // Beat 1 from the host resets the count, so the next reported number is 0.
                Assert.Equal(0, beatNumber);
            }
            finally
            {
                // Stopping in finally shuts the listener even when an assertion has failed.
                os2l.stop();
            }
        }

        /// <summary>
        /// Retries every 20 ms while the server may still be opening; once 3 s have passed the
        /// exception filter no longer matches and the SocketException reaches the test.
        /// </summary>
        private static TcpClient connect(int port)
        {
            // The listener is opened on its own thread after start().
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (watch.ElapsedMilliseconds < 3000)
                {
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// Polls every 10 ms and returns false after about 3 s; a condition that is already true
        /// returns at once without sleeping.
        /// </summary>
        private static bool waitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 3000)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
