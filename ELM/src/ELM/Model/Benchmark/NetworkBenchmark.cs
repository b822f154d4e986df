/*
 * Enumerates the machine's adapters, picks the ones to test, and measures each in turn before
 * running them all together. Run drives this: each measurement creates an AdapterRun with Start,
 * which opens one socket and starts lane threads that each call RampLane, and later collects them
 * with Finish. CombineLanes merges per-lane outcomes into one rate and one reason. Finished
 * per-adapter rates are stored in a lock-guarded static map keyed by IP, which GetMeasuredMaxPps
 * reads, so later callers see the latest Run without repeating it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELM.Model.Diagnostics;
using ELM.Model.Artnet;
using ELM.Model.Output.Transport;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// Measures raw Art-Net UDP send throughput (max packets/sec, and Mbps) for the current
    /// machine and its network cards.
    ///
    /// Each selected adapter is ramped on its own first, then all selected adapters are run
    /// concurrently to find the aggregate the host can push. Every adapter is driven by
    /// OutputTransport.LanesForSpeed(link, cores) sender threads sharing one socket opened the
    /// same way the Art-Net server opens its socket (OpenSocketLikeArtnetServer).
    ///
    /// A lane sends ArtDmx frames in 100 ms bursts and stops when a send blocks past 100 ms,
    /// when the socket reports WouldBlock / NoBufferSpaceAvailable / TimedOut, when the
    /// optional target ceiling is reached or when the ramp window ends. The lane's result is
    /// the median of the burst rates sampled after the first 400 ms.
    ///
    /// On-wire mode sends to the adapter's directed broadcast address; Loopback mode sends to
    /// 127.0.0.1, which measures how fast this machine can build and hand packets to the stack
    /// rather than the network.
    /// </summary>
    public static partial class NetworkBenchmark
    {
        /// <summary>
        /// Guards s_latestMaxPpsByIp, which Run writes and GetMeasuredMaxPps reads, possibly from
        /// different threads.
        /// </summary>
        private static readonly object s_latestMaxPpsLock = new object();
        /// <summary>
        /// Keyed by adapter IPv4 string with the default case-sensitive comparer; each Run
        /// overwrites entries only for the IPs it measured, so other IPs keep their earlier values.
        /// </summary>
        private static readonly Dictionary<string, double> s_latestMaxPpsByIp = new Dictionary<string, double>();
        // DMX512 is 512 channels; ArtDmx wire frame = 18-byte header + 512 channels.
        private const int DMX_CHANNELS = 512;
        private const int ARTNET_HEADER_LENGTH = 18;
        /// <summary>
        /// Size of the buffer BuildArtnetFrame allocates and of every datagram a lane sends.
        /// </summary>
        private const int FRAME_PAYLOAD_BYTES = DMX_CHANNELS + ARTNET_HEADER_LENGTH;  // 530
        /// <summary>
        /// Per-frame byte count PpsToMbps multiplies by; it is larger than the 530-byte payload
        /// actually sent.
        /// </summary>
        private const int WIRE_BYTES_PER_FRAME = 570;
        /// <summary>
        /// Used as the socket SendTimeout and added to the watchdog; RampLane separately treats any
        /// single send longer than 100 ms as a stall.
        /// </summary>
        private const int SEND_TIMEOUT_MS = 100;

        // ───────────────────────────────────────────
        // Public types
        // ───────────────────────────────────────────

        public enum BenchmarkMode
        {
            OnWire,    // sends through the adapter to its broadcast address
            Loopback   // 127.0.0.1 — ceiling is the CPU/socket, not the NIC
        }

        /// <summary>
        /// Settings for one Run; a null Options passed to Run is replaced by these defaults.
        /// </summary>
        public class Options
        {
            public BenchmarkMode Mode = BenchmarkMode.OnWire;
            // Milliseconds each NIC is ramped for.
            public int MaxDurationMsPerNic = 2000;
            // UDP port to send to — Art-Net's standard 6454 by default.
            public int Port = ArtnetServer.DEFAULT_ARTNET_PORT;
            // Stop ramping once a NIC reaches this target. null = let it saturate naturally.
            public int? TargetPpsCeiling = null;
            // IPs of NICs to benchmark. When null or empty, all active NICs with an IPv4 address are used.
            public List<string> SelectedNicIps = null;
        }

        /// <summary>
        /// One adapter's measurement as returned by AdapterRun.Finish, used both in PerNic and when
        /// summing the concurrent aggregate.
        /// </summary>
        public class NicResult
        {
            public string Name;
            public string Ip;
            public long LinkSpeedBps;       // OS-reported link speed (e.g. 10,000,000,000 for 10GbE)
            public double MaxPps;           // Peak packets/sec achieved
            public double MaxMbps;          // Peak UDP payload Mbps
            public double SafePps;          // packets/sec at which point sends started stalling
            public string SaturationReason; // why this throughput was declared saturated
            public int Lanes;               // concurrent sender threads this result was measured with
        }

        /// <summary>
        /// One IPv4 address on one adapter: an adapter with several IPv4 addresses yields several
        /// entries, and one with none yields a single placeholder with empty Ip.
        /// </summary>
        public class NicInfo
        {
            public string Name;
            public string Ip;
            public long LinkSpeedBps;
            public bool IsActive;
            public string InterfaceType;
            public bool HasNoIpAddress;  // For interfaces with link but no IPv4 unicast address
            // Per-NIC directed broadcast (e.g. "192.168.0.127" for 192.168.0.107/25), the on-wire
            // destination of this NIC. The limited broadcast address when the mask can't be read.
            public string BroadcastIp;
        }

        /// <summary>
        /// Whole-run output; when no adapter could be selected only MachineNics, TimestampUtc, Mode
        /// and Note are filled.
        /// </summary>
        public class NetworkBenchmarkResult
        {
            public double AggregatePps;
            public double AggregateMbps;
            public List<NicResult> PerNic = new List<NicResult>();
            // Every NIC on the machine the benchmark found — benchmarked or not.
            public List<NicInfo> MachineNics = new List<NicInfo>();
            public DateTime TimestampUtc;
            public string Mode;
            public string Note;             // why it failed, if it did
        }

        /// <summary>
        /// What one sender thread reports: its judged rate and the text explaining why it stopped,
        /// later merged by CombineLanes.
        /// </summary>
        internal sealed class LaneOutcome
        {
            public double Pps;
            public string Reason;
        }

        // ───────────────────────────────────────────
        // Entry point
        // ───────────────────────────────────────────

        public static NetworkBenchmarkResult Run(Options options, DateTime timestampUtc, CancellationToken cancellationToken)
        {
            // A null options object falls back to all defaults, so the benchmark still runs across
            // every active adapter.
            if (options == null) options = new Options();

            var result = new NetworkBenchmarkResult
            {
                TimestampUtc = timestampUtc,
                Mode = options.Mode.ToString()
            };

            // All adapters are recorded in the result, including ones that will not be
            // benchmarked, so callers can show the full list.
            var machineNics = EnumerateNics();
            result.MachineNics.AddRange(machineNics);
            var nics = SelectNicsToBenchmark(machineNics, options);
            if (nics.Count == 0)
            {
                // Picks the note by cause: no adapters at all, an explicit IP list that matched
                // nothing, or no active adapter with a usable IPv4 address.
                string note = machineNics.Count == 0
                    ? "Could not enumerate network adapters on this machine"
                    : (options.SelectedNicIps != null && options.SelectedNicIps.Count > 0
                        ? "Selected IP is not valid or the NIC is not active"
                        : "No active network adapter with an ARTNET IP (IPv4 CIDR or LAN) found");
                result.Note = note;
                Log.Warn("[NetworkBenchmark] " + note);
                return result;
            }

            foreach (var nic in nics)
            {
                // Cancellation between adapters stops further sequential runs but keeps the
                // results already collected.
                if (cancellationToken.IsCancellationRequested) break;
                // Adapters are measured one at a time here, so each result reflects that adapter
                // alone without competition from the others.
                var nicResult = RunSingleNicBoxed(nic, options, cancellationToken);
                result.PerNic.Add(nicResult);
            }

            // The aggregate is measured with all NICs running at once; when cancelled it falls
            // back to the sum of the per-NIC results.
            if (!cancellationToken.IsCancellationRequested && nics.Count > 0)
            {
                // Replaces the aggregate with a fresh run where every selected adapter sends at
                // once, which can be lower than the per-NIC sum if they share CPU or bus.
                RunConcurrentAggregate(nics, options, cancellationToken, result);
            }
            else
            {
                // Fallback sum, e.g. two adapters at 40000 and 35000 pps give 75000 pps.
                foreach (var nicRes in result.PerNic)
                {
                    result.AggregatePps += nicRes.MaxPps;
                    result.AggregateMbps += nicRes.MaxMbps;
                }
            }

            Log.Info(string.Format("[NetworkBenchmark] Done. Mode={0}, NICs={1}, AggregatePPS={2:F0}, AggregateMbps={3:F1}",
                result.Mode, result.PerNic.Count, result.AggregatePps, result.AggregateMbps));

            // Published only after all measurement so readers never see a half-finished run;
            // placeholder entries with empty Ip are skipped.
            lock (s_latestMaxPpsLock)
            {
                foreach (var nicRes in result.PerNic)
                {
                    if (!string.IsNullOrEmpty(nicRes.Ip))
                        s_latestMaxPpsByIp[nicRes.Ip] = nicRes.MaxPps;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the most recent sequential MaxPps for the IP, or 0 when the IP is empty or has
        /// never been measured.
        /// </summary>
        public static double GetMeasuredMaxPps(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return 0.0;

            lock (s_latestMaxPpsLock)
            {
                double maxPps;
                return s_latestMaxPpsByIp.TryGetValue(ip, out maxPps) ? maxPps : 0.0;
            }
        }

        // ───────────────────────────────────────────
        // NICs
        // ───────────────────────────────────────────

        public static List<NicInfo> EnumerateNics()
        {
            // Any failure listing interfaces yields an empty list, which Run reports as being
            // unable to enumerate adapters.
            var nics = new List<NicInfo>();
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception ex)
            {
                Log.Warn(global::awe.jlw(560559) + ex.Message);
                return nics;
            }
            if (interfaces == null) return nics;

            foreach (var ni in interfaces)
            {
                NetworkInterfaceType type;
                try
                {
                    // Property reads are guarded one by one so a single misbehaving interface
                    // cannot abort enumeration of the rest.
                    type = ni.NetworkInterfaceType;
                }
                catch
                {
                    type = NetworkInterfaceType.Unknown;
                }
                // Tunnel and loopback interfaces are left out entirely, not even listed as
                // inactive.
                if (type == NetworkInterfaceType.Tunnel || type == NetworkInterfaceType.Loopback) continue;

                var status = ni.OperationalStatus;
                long speed;
                try
                {
                    // A speed of -1 on failure makes the adapter inactive, because activity
                    // requires a positive speed.
                    speed = ni.Speed;
                }
                catch
                {
                    speed = -1;
                }
                bool tunnelled = NetworkAdapterCapabilities.LooksTunnelled(ni.Description);

                IPInterfaceProperties props;
                try
                {
                    props = ni.GetIPProperties();
                }
                catch
                {
                    // An interface whose IP properties cannot be read is dropped completely,
                    // without a placeholder entry.
                    continue;
                }

                bool hasIpv4 = false;
                // Each IPv4 unicast address becomes its own entry, so an adapter with two
                // addresses can be benchmarked twice.
                foreach (var unicast in props.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = unicast.Address.ToString();
                    // One specific address string is skipped and does not count toward hasIpv4.
                    if (ip == global::awe.jlw(560245)) continue;

                    // Active means the link is up, reports a positive speed, does not look
                    // tunnelled, and the address lacks one excluded prefix; only active entries
                    // are auto-selected.
                    bool isActive = status == OperationalStatus.Up && speed > 0 && !tunnelled
                                    && !ip.StartsWith(global::awe.jlw(560198), StringComparison.Ordinal);
                    nics.Add(new NicInfo
                    {
                        Name = ni.Description,
                        Ip = ip,
                        LinkSpeedBps = speed,
                        IsActive = isActive,
                        InterfaceType = type.ToString(),
                        HasNoIpAddress = false,
                        BroadcastIp = DirectedBroadcast(unicast.Address, unicast.IPv4Mask)
                    });
                    hasIpv4 = true;
                }

                // Adapters with no usable IPv4 address still appear, flagged HasNoIpAddress with
                // an empty Ip and no BroadcastIp, so they can never be selected.
                if (!hasIpv4)
                {
                    nics.Add(new NicInfo
                    {
                        Name = ni.Description,
                        Ip = "",
                        LinkSpeedBps = speed,
                        IsActive = false,
                        InterfaceType = type.ToString(),
                        HasNoIpAddress = true
                    });
                }
            }
            return nics;
        }

        private static List<NicInfo> SelectNicsToBenchmark(List<NicInfo> machineNics, Options options)
        {
            var selected = new List<NicInfo>();
            // A null list yields an empty selection, which Run turns into a note.
            if (machineNics == null) return selected;

            // An explicit IP list matches case-insensitively and does not check IsActive, so a
            // listed but inactive entry is still benchmarked.
            if (options?.SelectedNicIps != null && options.SelectedNicIps.Count > 0)
            {
                var wanted = new HashSet<string>(options.SelectedNicIps, StringComparer.OrdinalIgnoreCase);
                foreach (var nic in machineNics)
                {
                    if (!nic.HasNoIpAddress && !string.IsNullOrEmpty(nic.Ip) && wanted.Contains(nic.Ip))
                        selected.Add(nic);
                }
            }
            else
            {
                // Without an explicit list, only active entries that have an IPv4 address are
                // chosen.
                foreach (var nic in machineNics)
                {
                    if (!nic.HasNoIpAddress && !string.IsNullOrEmpty(nic.Ip) && nic.IsActive)
                        selected.Add(nic);
                }
            }
            return selected;
        }

        public static string DirectedBroadcast(IPAddress ip, IPAddress mask)
        {
            // Returns the limited broadcast address when the mask is missing or of a different
            // family; a null ip gives null.
            if (ip == null) return null;

            byte[] ipBytes = ip.GetAddressBytes();
            byte[] maskBytes = mask?.GetAddressBytes();
            if (maskBytes == null || maskBytes.Length != ipBytes.Length)
                return IPAddress.Broadcast.ToString();

            var broadcast = new byte[ipBytes.Length];
            for (int i = 0; i < ipBytes.Length; i++)
                broadcast[i] = (byte)(ipBytes[i] | (~maskBytes[i] & 0xFF));
            return new IPAddress(broadcast).ToString();
        }

        internal static IPAddress ResolveDestinationForNic(NicInfo nic, Options options)
        {
            // Loopback mode ignores the adapter's subnet entirely, so every lane targets the local
            // stack.
            if (options.Mode == BenchmarkMode.Loopback) return IPAddress.Loopback;

            IPAddress broadcast;
            // A missing or unparseable broadcast string falls back to 255.255.255.255.
            if (!string.IsNullOrEmpty(nic.BroadcastIp) && IPAddress.TryParse(nic.BroadcastIp, out broadcast))
                return broadcast;
            return IPAddress.Broadcast;
        }

        internal static int SenderThreadsFor(long linkSpeedBps, int processorCount)
        {
            // Lane count depends on both link speed and core count; AdapterRun still forces at
            // least one lane.
            return OutputTransport.LanesForSpeed(linkSpeedBps, processorCount);
        }

        // Sums the lane rates; the reason is the first saturation reason found, otherwise the
        // first lane's reason.
        internal static (double Pps, string Reason) CombineLanes(IReadOnlyList<LaneOutcome> lanes)
        {
            // No lanes gives zero rate and a fixed reason.
            if (lanes == null || lanes.Count == 0) return (0.0, global::awe.jlw(560342));

            double totalPps = 0.0;
            string saturationReason = null;
            string firstReason = null;
            // Null slots are lanes that never stored an outcome; they add no rate but change the
            // fallback reason.
            bool anyMissing = false;
            foreach (var lane in lanes)
            {
                if (lane == null)
                {
                    anyMissing = true;
                    continue;
                }
                // Negative rates are clamped to zero so a faulty lane cannot lower the total.
                totalPps += Math.Max(0.0, lane.Pps);
                string reason = lane.Reason ?? "";
                if (firstReason == null) firstReason = reason;
                // The first reason starting with any of three fixed prefixes wins over every other
                // lane's reason, whatever the lane order.
                if (saturationReason == null
                    && (reason.StartsWith(global::awe.jlw(560260), StringComparison.Ordinal)
                        || reason.StartsWith(global::awe.jlw(560275), StringComparison.Ordinal)
                        || reason.StartsWith(global::awe.jlw(559996), StringComparison.Ordinal)))
                {
                    saturationReason = reason;
                }
            }

            string combinedReason = saturationReason;
            if (combinedReason == null)
            {
                // With no matching reason, any missing lane forces a fixed reason; otherwise the
                // first non-null lane's reason is used.
                combinedReason = anyMissing
                    ? global::awe.jlw(559937)
                    : (firstReason ?? global::awe.jlw(559937));
            }
            return (totalPps, combinedReason);
        }

        private static int WatchdogMs(Options options, int extraMs)
        {
            // E.g. default 2000 ms + 100 ms + 500 ms gives 2600 ms for a single adapter, and 3100
            // ms with the 1000 ms used for the concurrent run.
            return options.MaxDurationMsPerNic + SEND_TIMEOUT_MS + extraMs;
        }

        /// <summary>
        /// Measures one adapter alone: starts its lanes, waits through Finish with the stopwatch
        /// and limit, then logs the rates and reason.
        /// </summary>
        internal static NicResult RunSingleNicBoxed(NicInfo nic, Options options, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            var result = AdapterRun.Start(nic, options, global::awe.jlw(614877), cancellationToken).Finish(sw, WatchdogMs(options, 500));
            Log.Info(global::awe.jlw(614844) + nic.Ip
                     + global::awe.jlw(614809) + result.MaxPps.ToString(global::awe.jlw(618235))
                     + global::awe.jlw(612220) + result.MaxMbps.ToString(global::awe.jlw(612267))
                     + global::awe.jlw(612095) + result.SafePps.ToString(global::awe.jlw(618235))
                     + global::awe.jlw(612042) + result.SaturationReason);
            return result;
        }

        /// <summary>
        /// Sends fixed frames in 100 ms bursts and returns a rate judged from bursts that did not
        /// stall, plus why it stopped.
        /// </summary>
        private static LaneOutcome RampLane(Socket socket, IPEndPoint endPoint, int rampMs, int? laneCeiling,
                                            CancellationToken cancel)
        {
            var frameBytes = BuildArtnetFrame();
            var sw = Stopwatch.StartNew();
            // A non-positive duration still allows the first burst to begin.
            int rampWindowMs = Math.Max(1, rampMs);
            var judgeSamples = new List<double>();
            double bestJudgePps = 0;     // best burst rate that did not stall
            double lastRawPps = 0;       // newest unstalled burst rate
            string stopReason = global::awe.jlw(611709);
            bool aborted = false;
            // The burst in progress is allowed to finish, so a lane can run up to one burst past
            // the window.
            while (sw.ElapsedMilliseconds < rampWindowMs)
            {
                if (cancel.IsCancellationRequested) { stopReason = global::awe.jlw(611659); break; }

                long sentThisBurst = 0;
                bool blocked = false;
                string saturationCode = null;
                var burstSw = Stopwatch.StartNew();
                // Burst rate is counted over elapsed time, so a burst cut short by the quota or a
                // stall still yields a per-second rate.
                while (burstSw.ElapsedMilliseconds < 100)
                {
                    // Each send is timed on its own; one taking over 100 ms marks the burst as
                    // blocked even though it succeeded.
                    var sendSw = Stopwatch.StartNew();
                    try
                    {
                        socket.SendTo(frameBytes, frameBytes.Length, SocketFlags.None, endPoint);
                        sendSw.Stop();
                        sentThisBurst++;
                        if (sendSw.ElapsedMilliseconds > 100)
                        {
                            blocked = true;
                            saturationCode = global::awe.jlw(611617);
                            break;
                        }
                    }
                    catch (SocketException ex)
                    {
                        sendSw.Stop();
                        // Buffer-full, would-block and timeout errors count as saturation; any
                        // other socket error aborts the lane.
                        if (IsSaturationCode(ex.SocketErrorCode))
                        {
                            blocked = true;
                            saturationCode = ex.SocketErrorCode.ToString();
                            break;
                        }
                        // An aborted burst is discarded, so its partial count never reaches the
                        // samples.
                        stopReason = global::awe.jlw(614254) + ex.SocketErrorCode.ToString();
                        aborted = true;
                        break;
                    }
                    // Checked after every send so cancellation stops the lane within one send.
                    if (cancel.IsCancellationRequested)
                    {
                        stopReason = global::awe.jlw(611659);
                        aborted = true;
                        break;
                    }
                    if (laneCeiling.HasValue)
                    {
                        // Per-burst quota, e.g. a lane ceiling of 10000 pps allows 1000 frames in
                        // a 100 ms burst.
                        double burstQuota = laneCeiling.Value / 1000.0 * 100.0;
                        if (sentThisBurst >= burstQuota) break;
                    }
                }
                if (aborted) break;

                burstSw.Stop();
                // Floors the duration at 1 ms so a near-instant burst cannot divide by zero.
                double burstSeconds = Math.Max(0.001, burstSw.Elapsed.TotalSeconds);
                double rate = sentThisBurst / burstSeconds;
                // Blocked bursts add nothing to the rates, so a stall never lowers or raises the
                // judged value.
                if (!blocked)
                {
                    if (rate > bestJudgePps) bestJudgePps = rate;
                    lastRawPps = rate;
                    // Bursts in the first 400 ms are left out of the median, so warm-up bursts do
                    // not skew it, though they can still set bestJudgePps.
                    if (sw.ElapsedMilliseconds >= 400) judgeSamples.Add(rate);
                }
                // A stalled burst ends the lane at once with the error or stall code in its
                // reason.
                if (blocked && saturationCode != null)
                {
                    stopReason = global::awe.jlw(614268) + saturationCode;
                    break;
                }
                // Stops once any unstalled burst reaches the per-lane ceiling; a quota-capped
                // burst that ends early can show a rate above it.
                if (laneCeiling.HasValue && bestJudgePps >= laneCeiling.Value)
                {
                    stopReason = global::awe.jlw(614215);
                    break;
                }
            }

            double lanePps;
            // Median of post-warm-up bursts, e.g. 9000, 11000, 10000, 12000 gives 10500; short
            // runs fall back to the best burst.
            if (judgeSamples.Count > 0) lanePps = Median(judgeSamples);
            else if (bestJudgePps > 0) lanePps = bestJudgePps;
            else lanePps = lastRawPps;
            return new LaneOutcome { Pps = lanePps, Reason = stopReason };
        }

        /// <summary>
        /// Starts every adapter before finishing any, so all lanes on all adapters send at the same
        /// time; the totals then overwrite the result's aggregate.
        /// </summary>
        internal static void RunConcurrentAggregate(List<NicInfo> nics, Options options, CancellationToken cancellationToken, NetworkBenchmarkResult result)
        {
            var sw = Stopwatch.StartNew();
            var runs = new List<AdapterRun>(nics.Count);
            foreach (var nic in nics)
            {
                // Each adapter here gets the same lane count as in its sequential run, chosen in
                // AdapterRun.Start.
                runs.Add(AdapterRun.Start(nic, options, global::awe.jlw(614368), cancellationToken));
            }

            double aggregatePps = 0.0;
            double aggregateMbps = 0.0;
            // One shared stopwatch and limit apply to all runs, since they all started at about
            // the same moment.
            int watchdogMs = WatchdogMs(options, 1000);
            foreach (var run in runs)
            {
                var nicResult = run.Finish(sw, watchdogMs);
                aggregatePps += nicResult.MaxPps;
                aggregateMbps += nicResult.MaxMbps;
            }
            // Overwrites, not adds, so the sequential per-NIC numbers never leak into the
            // aggregate.
            result.AggregatePps = aggregatePps;
            result.AggregateMbps = aggregateMbps;
        }

        /// <summary>
        /// Binds to the given address on an ephemeral port and tunes the socket for heavy broadcast
        /// sending; the socket's errors reach the caller.
        /// </summary>
        internal static UdpClient OpenSocketLikeArtnetServer(string bindIp, int port)
        {
            var client = new UdpClient();
            // Lets this socket share address use with other sockets on the host.
            client.ExclusiveAddressUse = false;
            // Required for SendTo on a directed or limited broadcast address to succeed.
            client.EnableBroadcast = true;
            int sendBufferBytes = 93388800;
            // Only enlarges the buffer; if the OS already gives more, that size is kept.
            client.Client.SendBufferSize = Math.Max(client.Client.SendBufferSize, sendBufferBytes);
            // A blocking send gives up after 100 ms with TimedOut, which IsSaturationCode treats
            // as saturation.
            client.Client.SendTimeout = SEND_TIMEOUT_MS;
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            // IPAddress.Parse throws on a malformed address; AdapterRun catches that as a general
            // open failure.
            var localEndPoint = new IPEndPoint(IPAddress.Parse(bindIp), 0);
            client.Client.Bind(localEndPoint);
            return client;
        }

        /// <summary>
        /// Builds a 530-byte ArtDmx frame: header fields set, all 512 channel values zero; every
        /// send reuses it.
        /// </summary>
        internal static byte[] BuildArtnetFrame()
        {
            var frame = new byte[FRAME_PAYLOAD_BYTES];
            // The ID string is copied to the start of the frame; the fixed fields begin at offset
            // 8.
            byte[] id = Encoding.ASCII.GetBytes(global::awe.jlw(614302));
            Array.Copy(id, 0, frame, 0, id.Length);
            frame[8] = 0x00;   // OpCode low
            frame[9] = 0x50;   // OpCode high (ArtDmx)
            frame[10] = 0;     // protocol version high
            frame[11] = 14;    // protocol version low
            frame[12] = 0;     // sequence
            frame[13] = 0;     // physical
            frame[14] = 0;     // universe low
            frame[15] = 0;     // universe high
            frame[16] = 0x02;  // length high (512)
            frame[17] = 0x00;  // length low
            return frame;
        }

        /// <summary>
        /// Exactly these three errors mean the stack cannot take more packets right now.
        /// </summary>
        internal static bool IsSaturationCode(SocketError error)
        {
            return error == SocketError.WouldBlock
                || error == SocketError.NoBufferSpaceAvailable
                || error == SocketError.TimedOut;
        }

        /// <summary>
        /// E.g. 10000 pps × 570 bytes × 8 bits gives 45.6 Mbps.
        /// </summary>
        private static double PpsToMbps(double pps)
        {
            return pps * WIRE_BYTES_PER_FRAME * 8.0 / 1e6;
        }

        /// <summary>
        /// Sorts a copy so the caller's sample order is left unchanged.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;

            var sorted = new List<double>(values);
            sorted.Sort();
            int mid = sorted.Count / 2;
            // Odd counts take the middle value; even counts average the two middle values, e.g. 1,
            // 2, 3, 5 gives 2.5.
            if (sorted.Count % 2 == 1) return sorted[mid];
            return (sorted[mid - 1] + sorted[mid]) / 2.0;
        }

        // One benchmark run on one adapter: a shared socket driven by one thread per lane.
        private sealed partial class AdapterRun
        {
            /// <summary>
            /// Adapter this run measures; kept for later use by Finish.
            /// </summary>
            private readonly NicInfo m_nic;
            private readonly UdpClient m_socket;
            /// <summary>
            /// Set only when the socket could not be opened; the thread and outcome arrays then
            /// stay empty.
            /// </summary>
            private readonly string m_openFailure;
            /// <summary>
            /// At least one, even when the lane helper returns zero or less.
            /// </summary>
            private readonly int m_lanes;
            /// <summary>
            /// Initialised empty so an open failure leaves a valid, zero-length array rather than
            /// null.
            /// </summary>
            private readonly Thread[] m_threads = Array.Empty<Thread>();
            /// <summary>
            /// One slot per lane, written once by that lane's thread; a slot stays null until the
            /// lane ends.
            /// </summary>
            private readonly LaneOutcome[] m_outcomes = Array.Empty<LaneOutcome>();

            /// <summary>
            /// Opens the socket, then creates and starts every lane thread; a socket failure
            /// returns early with no threads running.
            /// </summary>
            private AdapterRun(NicInfo nic, Options options, int lanes, string threadNamePrefix, CancellationToken cancellationToken)
            {
                m_nic = nic;
                m_lanes = Math.Max(1, lanes);
                try
                {
                    // Loopback mode binds to a fixed address instead of the adapter's IP.
                    string bindIp = options.Mode == BenchmarkMode.Loopback ? global::awe.jlw(613907) : nic.Ip;
                    m_socket = OpenSocketLikeArtnetServer(bindIp, options.Port);
                }
                catch (SocketException ex)
                {
                    m_openFailure = global::awe.jlw(614117) + ex.SocketErrorCode.ToString();
                    Log.Warn(global::awe.jlw(614103) + nic.Ip + global::awe.jlw(596912) + ex.SocketErrorCode
                             + global::awe.jlw(596878) + ex.Message);
                    return;
                }
                catch (Exception ex)
                {
                    m_openFailure = global::awe.jlw(596591);
                    Log.Warn(global::awe.jlw(614103) + nic.Ip + global::awe.jlw(591728) + ex.Message);
                    return;
                }

                // Destination is resolved once and shared by all lanes of this adapter.
                var endPoint = new IPEndPoint(ResolveDestinationForNic(nic, options), options.Port);
                // Splits the ceiling evenly, e.g. 40000 pps over 3 lanes gives 13333 each, and at
                // least 1.
                int? laneCeiling = options.TargetPpsCeiling.HasValue
                    ? Math.Max(1, options.TargetPpsCeiling.Value / m_lanes)
                    : (int?)null;

                m_threads = new Thread[m_lanes];
                m_outcomes = new LaneOutcome[m_threads.Length];
                // All lanes send through the same underlying socket rather than one socket each.
                Socket socket = m_socket.Client;
                for (int i = 0; i < m_threads.Length; i++)
                {
                    // Copies the loop index so each thread's closure writes its own slot and not
                    // the loop variable's final value.
                    int idx = i;
                    m_threads[i] = new Thread(() =>
                    {
                        LaneOutcome outcome;
                        try
                        {
                            outcome = RampLane(socket, endPoint, options.MaxDurationMsPerNic, laneCeiling, cancellationToken);
                        }
                        catch (ObjectDisposedException)
                        {
                            // A socket disposed while a lane is still sending becomes an ordinary
                            // outcome instead of an unhandled thread exception.
                            outcome = new LaneOutcome { Reason = global::awe.jlw(526274) };
                        }
                        catch (Exception ex)
                        {
                            // Any other exception is recorded with its type name, so one failing
                            // lane never kills the process.
                            outcome = new LaneOutcome { Reason = global::awe.jlw(589241) + ex.GetType().Name };
                        }
                        // Volatile write so the thread reading outcomes sees the finished object.
                        Volatile.Write(ref m_outcomes[idx], outcome);
                    })
                    {
                        // Background threads do not keep the process alive if it exits while lanes
                        // are still sending.
                        IsBackground = true,
                        Name = threadNamePrefix + nic.Ip + global::awe.jlw(591711) + idx.ToString()
                    };
                }
                // Threads start only after all are built, so the arrays are complete before any
                // lane runs.
                foreach (var thread in m_threads)
                {
                    thread.Start();
                }
            }

            /// <summary>
            /// Creates and starts a run whose lane count comes from the adapter's link speed and
            /// this machine's processor count.
            /// </summary>
            public static AdapterRun Start(NicInfo nic, Options options, string threadNamePrefix, CancellationToken cancellationToken)
            {
                return new AdapterRun(nic, options, SenderThreadsFor(nic.LinkSpeedBps, Environment.ProcessorCount), threadNamePrefix, cancellationToken);
            }
        }
    }
}
