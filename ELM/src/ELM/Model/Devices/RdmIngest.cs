#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using Acn.ArtNet.IO;
using Acn.ArtNet.Packets;
using Acn.Rdm;
using Acn.Rdm.Packets.Management;

namespace ELM.Model.Devices
{
    /// <summary>
    /// Converts Art-Net RDM packets (already on the wire for us by the shared
    /// ArtNetListener) into registry updates. No new socket here — the goal is
    /// minimal runtime impact, so we ride on the existing receive path.
    ///
    /// Presence handling:
    ///   * A device is marked Online whenever it appears in a TOD block or as
    ///     the source of an RDM reply.
    ///   * A device is marked Missing only when a complete TOD for its
    ///     universe no longer lists it, never by a single missed response.
    /// </summary>
    public sealed class RdmIngest
    {
        /// <summary>
        /// Never null after construction; the constructor rejects a null registry.
        /// </summary>
        private readonly DeviceRegistry m_registry;

        public RdmIngest(DeviceRegistry registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            m_registry = registry;
            // Runs once per instance, before any packet is parsed, so sensor replies decode as
            // ElmSensorValueResponse and ElmSensorDefinitionResponse instead of being rejected as
            // unknown packets.
            RdmInterop.EnsureSensorPacketsRegistered();
        }

        public DeviceRegistry Registry
        {
            get { return m_registry; }
        }

        /// <summary>
        /// Optional. While it is null, replies are still applied to the registry but no pending
        /// request is completed.
        /// </summary>
        public RdmRequestBroker Broker { get; set; }

        private void NotifyBroker(RdmPacket pkt, IPEndPoint endPoint)
        {
            // Read once into a local so a concurrent reassignment cannot null it between the check
            // and the call.
            RdmRequestBroker b = Broker;
            if (b == null || pkt.Header == null) return;
            try
            {
                bool ok = b.TryComplete(pkt, endPoint);
                // A reply with no matching waiter is always logged, at Info. Completed replies are
                // logged at Debug, and only in verbose RDM mode.
                if (!ok || Diagnostics.Log.VerboseRdm)
                {
                    RdmUid uid = RdmInterop.ToRdmUid(pkt.Header.SourceId);
                    string line = "[Ingest.RDM-IN] from=" + endPoint.Address?.ToString() +
                                  " uid=" + uid.ToString() +
                                  " pid=" + pkt.Header.ParameterId.ToString() +
                                  " resp=0x" + ((int)pkt.Header.PortOrResponseType).ToString("X4", System.Globalization.CultureInfo.InvariantCulture) +
                                  (ok ? " -> broker-completed" : " -> no matching waiter");
                    if (ok) Diagnostics.Log.Debug(line); else Diagnostics.Log.Info(line);
                }
            }
            catch { /* observability only — never break the RDM receive path */ }
        }

        // ---- gateway attribution ------------------------------------------
        // TOD/RDM come from a gateway's endpoint; discovery records the ArtPoll
        // source. Map a source IP -> the gateway key it was discovered from, so
        // we only attribute a device to a gateway that actually owns that
        // endpoint.
        private readonly object m_mapLock = new object();
        /// <summary>
        /// Keys are IP address strings as produced by IPAddress.ToString. A later note for the same
        /// IP replaces the earlier gateway.
        /// </summary>
        private readonly Dictionary<string, string> m_gatewayByIp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A null gatewayKey is stored as an empty string, not skipped. The IP then counts as
        /// known, and its TOD blocks are attributed to the empty gateway key rather than ignored.
        /// </summary>
        public void NoteGateway(string? ip, int bindIndex, string? gatewayKey)
        {
            if (string.IsNullOrEmpty(ip)) return;
            lock (m_mapLock)
            {
                // Key is the source IP; bindIndex is informational.
                m_gatewayByIp[ip] = gatewayKey ?? "";
            }
        }

        // ---- RDM receive --------------------------------------------------

        public void OnRdmReceived(byte[] data, IPEndPoint endPoint)
        {
            // Packets are dropped without logging when the data or the endpoint is null.
            if (data == null || endPoint == null) return;
            try
            {
                ArtNetPacket? pkt;
                try
                {
                    // The whole array is handed to the parser as the packet, so the buffer must
                    // hold exactly one packet with no trailing bytes.
                    pkt = ArtNetPacket.Create(new ArtNetRecieveData { buffer = data, DataLength = data.Length });
                }
                catch { return; } // not an ArtRDM packet
                if (pkt == null) return;

                ArtTodDataPacket? tod = pkt as ArtTodDataPacket;
                if (tod != null)
                {
                    int n = 0;
                    if (tod.Devices != null)
                        foreach (UId u in tod.Devices) n++;
                    Diagnostics.Log.Info("[Ingest.RDM] ArtTod <- " + endPoint.Address +
                        " net=" + tod.Net + " uni=" + tod.Universe + " port=" + tod.Port +
                        " bindIdx=" + tod.BindIndex + " uids=" + n);
                    // TOD packets end here, so a TOD is never also handled as an RDM reply.
                    ProcessTodData(tod, endPoint);
                    return;
                }

                ArtRdmPacket? rdm = pkt as ArtRdmPacket;
                if (rdm != null)
                {
                    if (Diagnostics.Log.VerboseRdm)
                        Diagnostics.Log.Debug("[Ingest.RDM] ArtRdm <- " + endPoint.Address +
                            " net=" + rdm.Net + " addr=" + rdm.Address + " len=" + data.Length);
                    ProcessRdm(rdm, endPoint);
                }
            }
            catch
            {
                // Never let a malformed packet take down the listener thread.
            }
        }

        // ---- batched ingest -----------------------------------------------

        /// <summary>
        /// Process a drained batch of RDM packets from one transport in one go:
        /// accumulate every device's data into a single dictionary (no
        /// per-packet registry write), then publish once via AddOrUpdateRange.
        /// </summary>
        public void IngestBatch(IEnumerable<byte[]> packets, IPEndPoint endPoint)
        {
            // Nothing is published for a null sequence or endpoint. An empty sequence leaves the
            // accumulator empty, so the registry is not touched either.
            if (packets == null || endPoint == null) return;
            try
            {
                // Keyed by UID, so several packets about one device collapse into a single
                // published copy. Later packets overwrite the fields set by earlier ones.
                Dictionary<RdmUid, Device> acc = new Dictionary<RdmUid, Device>();
                foreach (byte[] data in packets)
                {
                    if (data == null) continue;
                    ArtNetPacket? pkt;
                    try { pkt = ArtNetPacket.Create(new ArtNetRecieveData { buffer = data, DataLength = data.Length }); }
                    catch { continue; }
                    if (pkt == null) continue;

                    ArtTodDataPacket? tod = pkt as ArtTodDataPacket;
                    if (tod != null)
                    {
                        accumulateTodData(tod, endPoint, acc);
                        continue;
                    }
                    ArtRdmPacket? rdm = pkt as ArtRdmPacket;
                    if (rdm != null)
                    {
                        accumulateRdm(rdm, endPoint, acc);
                    }
                }

                if (acc.Count > 0)
                {
                    // Counted before publishing, only for the log line. The registry may still
                    // change these instances afterwards.
                    int missing = 0;
                    foreach (Device d in acc.Values)
                        if (d.Presence == DevicePresence.Missing) missing++;

                    int added, updated;
                    // One registry write for the whole batch, whatever the number of packets.
                    m_registry.AddOrUpdateRange(acc.Values, out added, out updated);
                    Diagnostics.Log.Event("TRANSPORT", "ingest_batch",
                        ("accDevices", acc.Count), ("added", added), ("updated", updated), ("missing", missing));
                }
            }
            catch
            {
                // One bad transport batch must not poison the shared drain/worker.
            }
        }

        // Lookup-or-clone into the batch accumulator. The accumulator holds
        // copies made by CloneOrCreate, never the registry's published
        // instances.
        private Device accFor(RdmUid uid, Dictionary<RdmUid, Device> acc)
        {
            Device? d;
            if (!acc.TryGetValue(uid, out d))
            {
                // Seeded from the registry's current state, so fields this batch does not touch
                // are republished unchanged.
                d = CloneOrCreate(uid);
                acc[uid] = d;
            }
            // Both branches leave d non-null, which makes the null-forgiving operator sound.
            return d!;
        }

        private void accumulateTodData(ArtTodDataPacket tod, IPEndPoint endPoint, Dictionary<RdmUid, Device> acc)
        {
            // Attribute by source IP (NoteGateway map); the observed bind index
            // is still recorded via Port.
            string? gw = ResolveGatewayByIp(endPoint);
            // Without a noted gateway there is no key to check absences against, so the whole
            // block is dropped, including its present devices.
            if (gw == null) return; // unknown until discovery/ArtPoll attributes it

            DateTime now = DateTime.UtcNow;

            // Devices previously listed on this universe but absent from the
            // reassembled block set are reported Missing in the SAME update.
            int universe = (tod.Net << 8) | tod.Universe;
            // A UID repeated inside one block is applied only once.
            var onWire = new HashSet<RdmUid>();
            if (tod.Devices != null)
            {
                foreach (UId u in tod.Devices)
                {
                    RdmUid rid = RdmInterop.ToRdmUid(u);
                    if (onWire.Add(rid))
                    {
                        Device d = accFor(rid, acc);
                        d.GatewayKey = gw;
                        d.Universe = universe;
                        d.Port = tod.BindIndex;
                        d.Presence = DevicePresence.Online;
                        d.LastSeenUtc = now;
                    }
                }
            }

            // Absences are only reported once the whole block set has been reassembled.
            HashSet<RdmUid>? complete = AcceptTodBlock(gw, universe, tod, onWire, now);
            if (complete == null) return;

            // This compares the reassembled set against the registry's published state. A UID
            // that was already Missing is left alone, so it is not republished.
            foreach (Device d in m_registry.DevicesForGateway(gw))
            {
                if (d == null) continue;
                if (d.Universe == universe && !complete.Contains(d.Uid) &&
                    d.Presence != DevicePresence.Missing)
                {
                    Device m = accFor(d.Uid, acc);
                    m.GatewayKey = gw;
                    // Only the gateway and presence are forced. Universe, port and last-seen keep
                    // their cloned values, so the device stays on this universe.
                    m.Presence = DevicePresence.Missing;
                }
            }
        }

        private void accumulateRdm(ArtRdmPacket rdm, IPEndPoint endPoint, Dictionary<RdmUid, Device> acc)
        {
            // An empty payload cannot hold an RDM header, so it is skipped before any parse
            // attempt.
            if (rdm.RdmData == null || rdm.RdmData.Length == 0) return;

            // Control responses (NACK / ACK_TIMER) are tried before
            // RdmPacket.ReadPacket and parsed by the explicit reader.
            bool ok;
            // Tried first because this packet is built here from the header alone, without going
            // through RdmPacket.ReadPacket.
            RdmPacket? control = TryReadControlResponse(rdm.RdmData, out ok);
            if (control != null)
            {
                NotifyBroker(control, endPoint);
                NoteResponderAlive(control, ok);
                // Control replies carry no device fields, so they never enter the accumulator.
                // They go straight to the registry through NoteResponderAlive.
                return;
            }

            RdmPacket? pkt;
            try
            {
                pkt = RdmPacket.ReadPacket(new RdmBinaryReader(new MemoryStream(rdm.RdmData)));
            }
            catch { return; }
            if (pkt == null || pkt.Header == null) return;

            NotifyBroker(pkt, endPoint);

            RdmUid uid = RdmInterop.ToRdmUid(pkt.Header.SourceId);
            string? gw;
            Device? cur;
            // A gateway already recorded for the UID wins over the source IP. A reply relayed by
            // another gateway therefore does not move the device.
            if (m_registry.TryGetDevice(uid, out cur) && cur != null &&
                !string.IsNullOrEmpty(cur.GatewayKey))
                gw = cur.GatewayKey;
            else
                gw = ResolveGatewayByIp(endPoint) ?? "";

            // A device that entered the accumulator only for this packet is
            // dropped again when the packet carried nothing we apply.
            bool existed = acc.ContainsKey(uid);
            Device c = accFor(uid, acc);
            c.GatewayKey = gw;
            if (!ApplyRdm(c, pkt))
            {
                // Without this, a useless reply would still republish an unchanged clone, and a
                // UID the registry has never seen would be added as a bare entry.
                if (!existed) acc.Remove(uid);
                return;
            }
            c.Presence = DevicePresence.Online;
            c.LastSeenUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Single-packet path. As in IngestBatch, absences are only reported after the whole block
        /// set has been reassembled.
        /// </summary>
        private void ProcessTodData(ArtTodDataPacket tod, IPEndPoint endPoint)
        {
            // Presence comes from TOD. A TOD is only attributed when its source
            // IP has been noted for a gateway.
            string? gw = ResolveGatewayByIp(endPoint);
            if (gw == null)
            {
                Diagnostics.Log.Info("[Ingest.TOD] ArtTod from " + endPoint.Address +
                    " ignored (source not pinned at the receive socket)");
                return;
            }

            DateTime now = DateTime.UtcNow;

            // UNION MERGE: each block only adds or refreshes its own devices;
            // devices are kept until they are explicitly known to have departed.
            int universe = (tod.Net << 8) | tod.Universe;
            var touched = new HashSet<RdmUid>();
            var batch = new List<Device>();

            if (tod.Devices != null)
            {
                foreach (UId u in tod.Devices)
                {
                    RdmUid rid = RdmInterop.ToRdmUid(u);
                    if (touched.Add(rid))
                    {
                        Device d = CloneOrCreate(rid);
                        d.GatewayKey = gw;
                        d.Universe = universe;
                        d.Port = tod.BindIndex;
                        d.Presence = DevicePresence.Online;
                        d.LastSeenUtc = now;
                        batch.Add(d);
                    }
                }
            }

            // Reassemble the complete UID set for this universe before reporting
            // absences. A 49-UID snapshot is split across four blocks (16+16+16+1);
            // reporting Missing from the first would put the later blocks' devices
            // offline for as long as the snapshot takes to arrive.
            HashSet<RdmUid>? complete = AcceptTodBlock(gw, universe, tod, touched, now);
            if (complete == null)
            {
                // Still collecting; publish what this block established and wait
                // for the remaining blocks before declaring anything absent.
                if (batch.Count > 0)
                    m_registry.AddOrUpdateRange(batch);
                return;
            }

            foreach (Device d in m_registry.DevicesForGateway(gw))
            {
                if (d == null) continue;
                // Compared against the reassembled set, not this block. A device listed in an
                // earlier block of the same set is therefore not marked Missing.
                if (d.Universe == universe && !complete.Contains(d.Uid) &&
                    d.Presence != DevicePresence.Missing)
                {
                    Device m = CloneOrCreate(d.Uid);
                    m.GatewayKey = gw;
                    m.Presence = DevicePresence.Missing;
                    batch.Add(m);
                }
            }

            if (batch.Count > 0)
                m_registry.AddOrUpdateRange(batch);
        }

        // How long a partially received block set survives.
        private const int TOD_REASSEMBLY_TTL_MS = 10000;
        /// <summary>
        /// Upper limit on concurrent (gateway, universe) sets. When it is exceeded,
        /// EvictStaleTodBuffers_NoLock drops the entries whose last block is oldest.
        /// </summary>
        private const int MAX_TOD_BUFFERS = 8192;
        /// <summary>
        /// Cap on the UIDs stored per set. If the announced total is larger than this, the set can
        /// never complete and leaves only through restart or eviction.
        /// </summary>
        private const int MAX_TOD_UIDS = 32768;

        private sealed class TodReassembly
        {
            /// <summary>
            /// The largest total any block of the set announced. It only grows, so a smaller total
            /// from a later block cannot end the set early.
            /// </summary>
            public int UidTotal;
            public DateTime LastBlockUtc;
            public readonly HashSet<RdmUid> Uids = new HashSet<RdmUid>();
            /// <summary>
            /// Block numbers already taken into this set. A block number that arrives again marks
            /// the start of a new snapshot.
            /// </summary>
            public readonly HashSet<int> SeenBlocks = new HashSet<int>();
        }

        private readonly object m_todLock = new object();
        /// <summary>
        /// Keyed by TodKey(gateway, universe), compared ordinally. Always accessed under m_todLock.
        /// </summary>
        private readonly Dictionary<string, TodReassembly> m_todBuffers = new Dictionary<string, TodReassembly>(StringComparer.Ordinal);

        // Accumulates one TOD block set per (gateway, universe) and returns the
        // full set once every announced UID has been seen. Returns null while
        // blocks are still outstanding. A repeated block number or an expired
        // buffer starts a new set.
        private HashSet<RdmUid>? AcceptTodBlock(string gw, int universe, ArtTodDataPacket tod, HashSet<RdmUid> touched, DateTime now)
        {
            // A negative total is treated as 0, which makes any block complete on arrival.
            int total = tod.UIdTotal >= 0 ? tod.UIdTotal : 0;
            string key = TodKey(gw, universe);

            // A block that already carries the whole set is complete on arrival:
            // a well-behaved responder costs no extra latency and leaves no
            // buffer behind.
            if (tod.BlockCount == 0 && touched.Count >= total)
            {
                // Drops any half-built set for this key, so it cannot complete later with stale
                // UIDs.
                lock (m_todLock) { m_todBuffers.Remove(key); }
                return touched;
            }

            lock (m_todLock)
            {
                TodReassembly? buf;
                // A restart discards the UIDs collected so far. The missing blocks of an
                // interrupted set are never merged into the next one.
                bool restart = !m_todBuffers.TryGetValue(key, out buf) ||
                               buf.SeenBlocks.Contains(tod.BlockCount) ||
                               (now - buf.LastBlockUtc).TotalMilliseconds > TOD_REASSEMBLY_TTL_MS;
                if (restart)
                {
                    // Eviction only runs when a set is created. Staleness is therefore only
                    // checked while new sets keep arriving.
                    EvictStaleTodBuffers_NoLock(now);
                    buf = new TodReassembly { LastBlockUtc = now };
                    m_todBuffers[key] = buf;
                }
                // Set to the largest total seen. For example, with 49 announced, blocks 0 to 3
                // carry 16, 16, 16 and 1 UIDs, and the set completes on the fourth block at 49 >=
                // 49.
                buf!.UidTotal = Math.Max(buf.UidTotal, total);
                buf.LastBlockUtc = now;
                buf.SeenBlocks.Add(tod.BlockCount);
                foreach (RdmUid u in touched)
                {
                    // Once the cap is reached, further UIDs in this set are dropped silently.
                    if (buf.Uids.Count >= MAX_TOD_UIDS) break;
                    buf.Uids.Add(u);
                }

                // Completion is decided by counting distinct UIDs, not by checking which block
                // numbers have arrived. Blocks can therefore come in any order.
                if (buf.Uids.Count >= buf.UidTotal)
                {
                    m_todBuffers.Remove(key);
                    // Handed to the caller after removal from the table, so this set is no longer
                    // shared under the lock.
                    return buf.Uids;
                }
                return null;
            }
        }

        // Hard bound on the reassembly table. Stale entries normally leave via
        // the next block for the same key, but a gateway that stops answering
        // mid-set produces no later block at all; without these bounds the
        // table would only grow.
        private void EvictStaleTodBuffers_NoLock(DateTime now)
        {
            // The caller must already hold m_todLock.
            if (m_todBuffers.Count == 0) return;

            List<string>? stale = null;
            foreach (KeyValuePair<string, TodReassembly> kv in m_todBuffers)
            {
                if ((now - kv.Value.LastBlockUtc).TotalMilliseconds > TOD_REASSEMBLY_TTL_MS)
                    (stale ??= new List<string>()).Add(kv.Key);
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                    m_todBuffers.Remove(stale[i]);
            }

            // Each pass scans the whole table for the single oldest entry, so the cost grows with
            // the table size. It only runs once more than MAX_TOD_BUFFERS entries remain after the
            // TTL sweep.
            while (m_todBuffers.Count > MAX_TOD_BUFFERS)
            {
                string? oldest = null;
                DateTime oldestSeen = DateTime.MaxValue;
                foreach (KeyValuePair<string, TodReassembly> kv in m_todBuffers)
                {
                    if (kv.Value.LastBlockUtc < oldestSeen)
                    {
                        oldestSeen = kv.Value.LastBlockUtc;
                        oldest = kv.Key;
                    }
                }
                if (oldest == null) break;
                m_todBuffers.Remove(oldest);
            }
        }

        private static string TodKey(string gw, int universe)
        {
            // The gateway key and universe are joined with "|", with the universe written using
            // invariant digits.
            return gw + "|" + universe.ToString(CultureInfo.InvariantCulture);
        }

        // ---- RDM parsing --------------------------------------------------

        // Reads a GET/SET response header and, for the two control response
        // types (ACK_TIMER and NACK_REASON), builds the matching packet.
        // isAck is set once the 16-bit payload (estimated time or NACK
        // reason) has been read.
        private static RdmPacket? TryReadControlResponse(byte[] data, out bool isAck)
        {
            // Cleared first, so the out value is false on every return path, including the catch
            // path.
            isAck = false;
            try
            {
                RdmBinaryReader reader = new RdmBinaryReader(new MemoryStream(data));
                RdmHeader header = new RdmHeader();
                header.ReadData(reader);
                // 0x21 GET_COMMAND_RESPONSE, 0x31 SET_COMMAND_RESPONSE.
                if (header.Command != RdmCommands.GetResponse && header.Command != RdmCommands.SetResponse)
                    return null;

                switch (header.PortOrResponseType)
                {
                    case 0x02: // NACK_REASON
                    {
                        RdmNack nack = (RdmNack)RdmPacket.Create(header, typeof(RdmNack));
                        // The 16-bit payload is read only when at least 2 bytes remain. A
                        // truncated control reply is still returned, but with isAck false.
                        if (reader.BaseStream.Position + 2 <= reader.BaseStream.Length)
                        {
                            nack.Reason = (NackReason)reader.ReadNetwork16();
                            isAck = true;
                        }
                        return nack;
                    }
                    case 0x01: // ACK_TIMER
                    {
                        RdmAckTimer timer = (RdmAckTimer)RdmPacket.Create(header, typeof(RdmAckTimer));
                        if (reader.BaseStream.Position + 2 <= reader.BaseStream.Length)
                        {
                            timer.EstimatedResponseTime = reader.ReadNetwork16();
                            isAck = true;
                        }
                        return timer;
                    }
                    default:
                        // Plain ACK and other response types return null, so they are parsed by
                        // RdmPacket.ReadPacket.
                        return null;
                }
            }
            catch
            {
                isAck = false;
                // Any header parse failure means the data is not a control response. The caller
                // then tries the normal parser.
                return null;
            }
        }

        /// <summary>
        /// Proves a responder is alive from a control response.
        ///
        /// A GET answered with NACK UNKNOWN_PID records that parameter as
        /// unsupported on the device. A device marked Missing stays Missing;
        /// otherwise its last-seen time is refreshed and an Offline device
        /// comes back Online.
        /// </summary>
        private void NoteResponderAlive(RdmPacket control, bool alive)
        {
            if (control == null || control.Header == null)
                return;
            RdmUid uid = RdmInterop.ToRdmUid(control.Header.SourceId);
            DateTime now = DateTime.UtcNow;

            // 0 means no PID to record.
            RdmParameters nackedPid = 0;
            RdmNack? nack = control as RdmNack;
            // Recorded only when a reason was actually read, the reason is UNKNOWN_PID, and the
            // reply answers a GET. A NACK on a SET says nothing about GET support.
            if (nack != null && alive && nack.Reason == NackReason.UnknownPid &&
                control.Header.Command == RdmCommands.GetResponse)
                nackedPid = control.Header.ParameterId;

            try
            {
                m_registry.ApplyDeviceUpdateOnUI(uid, (Device a) =>
                {
                    // The unsupported PID is recorded before the Missing check, so it is kept even
                    // for a device marked Missing.
                    if (nackedPid != 0)
                        a.addUnsupportedPid(nackedPid);
                    // A control reply never revives a Missing device. Only a TOD listing or a data
                    // reply does.
                    if (a.Presence == DevicePresence.Missing)
                        return;
                    a.LastSeenUtc = now;
                    if (a.Presence == DevicePresence.Offline)
                        a.Presence = DevicePresence.Online;
                });
            }
            catch { /* control traffic must not fail the receive path */ }
        }

        /// <summary>
        /// Single-packet path. Changes go to the registry immediately, one device per packet.
        /// </summary>
        private void ProcessRdm(ArtRdmPacket rdm, IPEndPoint endPoint)
        {
            if (rdm.RdmData == null || rdm.RdmData.Length == 0) return;

            // Control responses (NACK / ACK_TIMER) are tried before
            // RdmPacket.ReadPacket and parsed by the explicit reader.
            bool ok;
            RdmPacket? control = TryReadControlResponse(rdm.RdmData, out ok);
            if (control != null)
            {
                NotifyBroker(control, endPoint);
                NoteResponderAlive(control, ok);
                return;
            }

            // Never let even object construction take down the ingest loop.
            RdmPacket? pkt;
            try
            {
                pkt = RdmPacket.ReadPacket(new RdmBinaryReader(new MemoryStream(rdm.RdmData)));
            }
            catch (UnknownRdmPacketException) { return; }
            if (pkt == null || pkt.Header == null) return;

            NotifyBroker(pkt, endPoint);

            RdmUid uid = RdmInterop.ToRdmUid(pkt.Header.SourceId);

            // Gateway key: prefer the gateway previously recorded for this UID
            // (from TOD), otherwise attribute by source IP.
            string? gw;
            Device? cur;
            if (m_registry.TryGetDevice(uid, out cur) && cur != null &&
                !string.IsNullOrEmpty(cur.GatewayKey))
                gw = cur.GatewayKey;
            else
                gw = ResolveGatewayByIp(endPoint) ?? "";

            // Work on a copy of the registry instance.
            Device c = CloneOrCreate(uid);
            c.GatewayKey = gw;

            // Replies that carry nothing tracked here are dropped after the broker has been
            // notified.
            if (!ApplyRdm(c, pkt)) return;

            DateTime now = DateTime.UtcNow;
            c.Presence = DevicePresence.Online;
            c.LastSeenUtc = now;

            // MERGE the field updates into the live Device (ApplyDeviceUpdateOnUI)
            // instead of replacing it, so the selected item's identity stays
            // stable. Unknown responders, or ones whose gateway changed, are
            // added normally.
            if (cur != null && !string.IsNullOrEmpty(cur.GatewayKey) &&
                string.Equals(cur.GatewayKey, gw, StringComparison.OrdinalIgnoreCase))
            {
                var a = pkt;
                if (m_registry.ApplyDeviceUpdateOnUI(uid, (Device d2) =>
                    {
                        // The packet is applied a second time, to the live instance. The changes
                        // made on c above are used only if this update does not happen.
                        ApplyRdm(d2, a);
                        d2.Presence = DevicePresence.Online;
                        d2.LastSeenUtc = now;
                    }))
                {
                    return;
                }
            }
            // Used when there is no live entry to merge into, when the gateway differs, or when
            // ApplyDeviceUpdateOnUI returns false.
            m_registry.AddOrUpdateDevice(c);
        }

        // Applies a decoded RDM reply to the device; returns false when the
        // packet carries nothing tracked here.
        private static bool ApplyRdm(Device d, RdmPacket p)
        {
            // Identity: DEVICE_INFO hands us the model ID, the footprint and the
            // current DMX start address along with the sensor count.
            Acn.Rdm.Packets.Product.DeviceInfo.GetReply? info = p as Acn.Rdm.Packets.Product.DeviceInfo.GetReply;
            if (info != null)
            {
                // Narrowed to 16 bits.
                d.ModelId = (ushort)info.DeviceModelId;
                d.DmxFootprint = info.DmxFootprint;
                d.Personality = info.DmxPersonality;
                d.PersonalityCount = info.DmxPersonalityCount;
                d.DmxAddress = info.DmxStartAddress;
                d.SensorCount = info.SensorCount;
                // SOFTWARE_VERSION_ID is frequently 0 ("Unknown"), while
                // SOFTWARE_VERSION_LABEL is a separate, free-form PID. An
                // existing real version (from a prior label reply) is never
                // overwritten with the formatted ID; only an empty version or
                // one formatted from the previous ID is replaced.
                string prevFallback = FormatSoftwareVersionId(d.SoftwareVersionId);
                d.SoftwareVersionId = info.SoftwareVersionId;
                if (string.IsNullOrEmpty(d.SoftwareVersion) || d.SoftwareVersion == prevFallback)
                    d.SoftwareVersion = FormatSoftwareVersionId(info.SoftwareVersionId);
                return true;
            }

            // Software version label (PID 0x00c0). A populated label wins
            // outright; an empty one leaves the version-ID value in place.
            var swLabel = p as Acn.Rdm.Packets.Product.SoftwareVersionLabel.GetReply;
            // The parameter ID is checked as well as the type. Only a reply to
            // SOFTWARE_VERSION_LABEL sets the version.
            if (swLabel != null && p.Header != null && p.Header.ParameterId == RdmParameters.SoftwareVersionLabel)
            {
                string lbl = swLabel.VersionLabel;
                if (!string.IsNullOrWhiteSpace(lbl))
                    d.SoftwareVersion = lbl.Trim();
                return true;
            }

            // Device labels come from the device's own DEVICE_LABEL and
            // MANUFACTURER_LABEL. An empty string is a legitimate label ("no
            // custom label configured").
            Acn.Rdm.Packets.Product.DeviceLabel.GetReply? devLabel = p as Acn.Rdm.Packets.Product.DeviceLabel.GetReply;
            if (devLabel != null)
            {
                // A null label is stored as an empty string, so Label is never null after this
                // reply.
                d.Label = devLabel.Label == null ? "" : devLabel.Label;
                return true;
            }

            // DMX start address GET reply (PID 0x00f0) — the device's own
            // current address.
            Acn.Rdm.Packets.DMX.DmxStartAddress.GetReply? dmxStart = p as Acn.Rdm.Packets.DMX.DmxStartAddress.GetReply;
            if (dmxStart != null)
            {
                d.DmxAddress = dmxStart.DmxAddress;
                return true;
            }

            Acn.Rdm.Packets.Product.ManufacturerLabel.GetReply? mfrLabel = p as Acn.Rdm.Packets.Product.ManufacturerLabel.GetReply;
            if (mfrLabel != null)
            {
                d.ManufacturerLabel = mfrLabel.Label == null ? "" : mfrLabel.Label;
                return true;
            }

            Acn.Rdm.Packets.Product.DeviceModelDescription.GetReply? modelDesc = p as Acn.Rdm.Packets.Product.DeviceModelDescription.GetReply;
            if (modelDesc != null)
            {
                d.ModelName = modelDesc.Description == null ? "" : modelDesc.Description;
                return true;
            }

            // SUPPORTED_PARAMETERS GET reply carries the standard + manufacturer
            // PIDs a device actually answers (ANSI E1.20 §10.4.3).
            Acn.Rdm.Packets.Parameters.SupportedParameters.GetReply? supported = p as Acn.Rdm.Packets.Parameters.SupportedParameters.GetReply;
            if (supported != null)
            {
                // Set even on overflow, so the device counts as queried although its list has not
                // changed.
                d.SupportedPidsQueried = true;
                // Overflow is partial data: the list is only replaced when the
                // full list is known.
                if (!supported.IsOverflow())
                    d.SetSupportedPids(supported.ParameterIds);
                return true;
            }

            Acn.Rdm.Packets.DMX.DmxPersonality.GetReply? personality = p as Acn.Rdm.Packets.DMX.DmxPersonality.GetReply;
            if (personality != null)
            {
                d.Personality = personality.CurrentPersonalityIndex;
                d.PersonalityCount = personality.PersonalityCount;
                return true;
            }

            ElmSensorValueResponse? sv = p as ElmSensorValueResponse;
            if (sv != null)
            {
                MergeSensorValue(d, sv);
                return true;
            }

            ElmSensorDefinitionResponse? sd = p as ElmSensorDefinitionResponse;
            if (sd != null)
            {
                MergeSensorDefinition(d, sd);
                return true;
            }

            return false;
        }

        // SENSOR_VALUE carries the present value and the recorded lowest and
        // highest values; name, unit and ranges are kept from the last
        // definition.
        private static void MergeSensorValue(Device d, ElmSensorValueResponse sv)
        {
            // A new list is built and handed to UpdateSensors, so the current Sensors list is
            // never modified in place.
            var list = new List<SensorReading>(d.Sensors);
            int idx = IndexOfSensor(list, sv.SensorNumber);
            // Without an earlier definition, the reading is stored with an empty name and a zero
            // unit, prefix and ranges, until a definition arrives.
            string name = idx >= 0 ? list[idx].Name : "";
            byte unit = idx >= 0 ? list[idx].Unit : (byte)0;
            short rangeMin = idx >= 0 ? list[idx].RangeMin : (short)0;
            short rangeMax = idx >= 0 ? list[idx].RangeMax : (short)0;
            short normMin = idx >= 0 ? list[idx].NormalMin : (short)0;
            short normMax = idx >= 0 ? list[idx].NormalMax : (short)0;
            byte prefix = idx >= 0 ? list[idx].Prefix : (byte)0;
            // The trailing true marks the entry as holding a real value.
            var reading = new SensorReading(sv.SensorNumber, name, sv.PresentValue, sv.MinValue, sv.MaxValue,
                                            unit, DateTime.UtcNow,
                                            rangeMin, rangeMax,
                                            normMin, normMax,
                                            prefix, true);
            if (idx >= 0)
                list[idx] = reading;
            else
                list.Add(reading);

            if (Diagnostics.Log.VerboseRdm)
            {
                Diagnostics.Log.Event("DEVICE", "elm_sensor_value",
                    ("uid", d.Uid), ("sensor", sv.SensorNumber), ("value", sv.PresentValue),
                    ("min", sv.MinValue), ("max", sv.MaxValue));
            }

            d.UpdateSensors(list);
        }

        // Static SENSOR_DEFINITION supplies the name, unit and ranges.
        private static void MergeSensorDefinition(Device d, ElmSensorDefinitionResponse sd)
        {
            var list = new List<SensorReading>(d.Sensors);
            int idx = IndexOfSensor(list, sd.SensorNumber);
            string desc = sd.Description == null ? "" : sd.Description;
            if (idx >= 0)
            {
                var cur = list[idx];
                // Value, lowest, highest and HasValue are kept from the existing entry. Only the
                // descriptive fields and the timestamp change.
                list[idx] = new SensorReading(sd.SensorNumber, desc, cur.Value, cur.Lowest, cur.Highest,
                                              sd.Unit, DateTime.UtcNow,
                                              sd.RangeMin, sd.RangeMax,
                                              sd.NormalMin, sd.NormalMax,
                                              sd.Prefix, cur.HasValue);
            }
            else
            {
                // Definition arrived before any value; seed the entry with the
                // range fields so the first value reply keeps them.
                list.Add(new SensorReading(sd.SensorNumber, desc, 0, 0, 0,
                                           sd.Unit, DateTime.UtcNow,
                                           sd.RangeMin, sd.RangeMax,
                                           sd.NormalMin, sd.NormalMax,
                                           sd.Prefix, false));
            }

            if (Diagnostics.Log.VerboseRdm)
            {
                Diagnostics.Log.Event("DEVICE", "elm_sensor_definition",
                    ("uid", d.Uid), ("sensor", sd.SensorNumber),
                    ("type", (Acn.Rdm.Packets.Sensors.SensorDefinition.SensorTypes)sd.SensorType),
                    ("unit", (Acn.Rdm.Packets.Sensors.SensorDefinition.SensorUnit)sd.Unit),
                    ("prefix", (Acn.Rdm.Packets.Sensors.SensorDefinition.SensorPrefix)sd.Prefix),
                    ("range", sd.RangeMin.ToString() + ".." + sd.RangeMax.ToString()),
                    ("normal", sd.NormalMin.ToString() + ".." + sd.NormalMax.ToString()),
                    ("desc-len", desc.Length), ("desc", desc));
            }

            d.UpdateSensors(list);
        }

        /// <summary>
        /// Returns the first entry with this sensor number, or -1. The merges above replace that
        /// entry in place, so each number appears only once.
        /// </summary>
        private static int IndexOfSensor(List<SensorReading> list, byte id)
        {
            for (int i = 0; i < list.Count; i++)
                if (list[i].SensorNumber == id) return i;
            return -1;
        }

        private static string FormatSoftwareVersionId(int id)
        {
            // The bits are reinterpreted as unsigned and written as eight hex digits. For example,
            // 0x01020304 gives "0x01020304" and -1 gives "0xFFFFFFFF".
            return "0x" + ((uint)id).ToString("X8", CultureInfo.InvariantCulture);
        }

        // ---- attribution helpers ------------------------------------------

        // Maps a source IP to the gateway key noted for it; null when unknown.
        private string? ResolveGatewayByIp(IPEndPoint? ep)
        {
            // Uses the same IPAddress.ToString form that NoteGateway stores. An address written in
            // another form will not match.
            if (ep == null || ep.Address == null) return null;
            string key = ep.Address.ToString();
            lock (m_mapLock)
            {
                string? g;
                return m_gatewayByIp.TryGetValue(key, out g) ? g : null;
            }
        }

        private Device CloneOrCreate(RdmUid uid)
        {
            // For an unknown UID, a new Device with only its UID is returned. Everything else
            // keeps the Device defaults.
            Device c = new Device(uid);
            Device? existing;
            if (m_registry.TryGetDevice(uid, out existing) && existing != null)
            {
                c.GatewayKey = existing.GatewayKey;
                c.ManufacturerLabel = existing.ManufacturerLabel;
                c.ModelName = existing.ModelName;
                c.ModelId = existing.ModelId;
                c.Label = existing.Label;
                c.Personality = existing.Personality;
                c.PersonalityCount = existing.PersonalityCount;
                c.DmxAddress = existing.DmxAddress;
                c.DmxFootprint = existing.DmxFootprint;
                c.Universe = existing.Universe;
                c.Port = existing.Port;
                c.Presence = existing.Presence;
                c.LastSeenUtc = existing.LastSeenUtc;
                c.SensorCount = existing.SensorCount;
                c.SoftwareVersionId = existing.SoftwareVersionId;
                c.SoftwareVersion = existing.SoftwareVersion;
                // This assigns the existing collection. Sensor merges replace the list through
                // UpdateSensors rather than editing it.
                c.Sensors = existing.Sensors;
                // Parameter support knowledge must survive every re-add.
                c.UnsupportedPids = existing.UnsupportedPids;
                c.SupportedPids = existing.SupportedPids;
                c.SupportedPidsQueried = existing.SupportedPidsQueried;
                c.IsIdentifying = existing.IsIdentifying;
            }
            return c;
        }
    }
}
