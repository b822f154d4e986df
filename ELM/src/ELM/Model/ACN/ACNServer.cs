/*
 * Runs one sACN (E1.31) server that sends DMX output and receives DMX input for a lighting
 * application. Output has two halves: tryGetRoute picks a socket and destination for a universe,
 * buildPacket writes a cached header plus the data into a frame, and sendPacket stamps the
 * sequence byte and counts the packet, with the actual send done by the caller through
 * route.Sender. Input arrives on the main streamer socket through NewPacket and is written into
 * the shared DMXUniversesBuffer. A once-a-second UI timer turns the send counters into an activity
 * flag and subscribes or drops input universes by whether new data arrived. start selects the main
 * adapter and the extra per-NIC output adapters, and stop closes every socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using Acn;
using Acn.Packets.sAcn;
using Acn.Sockets;
using ELM.Model.Output;
using ELM.Model.Diagnostics;
using ELM.Model.Output.Transport;
using ELM.View;

namespace ELM.Model.ACN
{
    /// <summary>
    /// Also serves as the sync source for output, so sync packets go out on the same per-card
    /// sockets that carry data.
    /// </summary>
    public class ACNServer : OutputServer, ISyncSource
    {
        #region Fields

        /// <summary>
        /// Set by sendPacket on every packet and cleared by the timer tick, so it only means
        /// "something was sent during the current interval".
        /// </summary>
        private bool m_isOutputting;
        /// <summary>
        /// Snapshot of m_isOutputting taken at the last tick, which IsOutputActive exposes.
        /// </summary>
        private bool m_isOutputActive;
        /// <summary>
        /// Updated with Interlocked on both sides: incremented per packet and swapped to zero by
        /// the tick, so no count is lost between a read and the reset.
        /// </summary>
        private long m_packetsSentSinceTick;

        #region Fast-path state
        /// <summary>
        /// Headers cached for one combination of offset, priority and sync universe; buildPacket
        /// replaces the whole set when any of the three changes.
        /// </summary>
        private volatile HeaderSet m_headerSet;
        /// <summary>
        /// Multicast destinations cached for one output offset; replaced as a whole when the offset
        /// changes.
        /// </summary>
        private volatile MulticastSet m_multicast;
        /// <summary>
        /// One SocketDatagramSender per socket, held in a ConditionalWeakTable so the entry does
        /// not keep the socket alive and goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Acn.Sockets.StreamingAcnSocket, SocketDatagramSender> s_senders
            = new ConditionalWeakTable<Acn.Sockets.StreamingAcnSocket, SocketDatagramSender>();
        /// <summary>
        /// Cached factory delegate, so GetValue does not allocate a new delegate on each packet.
        /// </summary>
        private static readonly ConditionalWeakTable<Acn.Sockets.StreamingAcnSocket, SocketDatagramSender>.CreateValueCallback s_createSender
            = delegate(Acn.Sockets.StreamingAcnSocket s) { return new SocketDatagramSender(s); };

        // Per-NIC output sockets, keyed by the adapter MAC. The main streamer socket stays the input socket.
        private readonly object m_nicStreamersLock = new object();
        /// <summary>
        /// Copy-on-write map: readers use the current snapshot without the lock, and writers build
        /// a new dictionary under m_nicStreamersLock and publish it in one assignment.
        /// </summary>
        private volatile Dictionary<string, Acn.Sockets.StreamingAcnSocket> m_nicStreamers
            = new Dictionary<string, Acn.Sockets.StreamingAcnSocket>();
        // The eligible output adapters, by MAC.
        private volatile Dictionary<string, NetworkAdapter> m_nicAdapters = new Dictionary<string, NetworkAdapter>();
        // When each NIC last failed to open, so a broken NIC is retried only after a delay.
        private readonly Dictionary<string, long> m_nicFailedAt = new Dictionary<string, long>();
        /// <summary>
        /// Back-off in milliseconds, compared against Environment.TickCount64 differences.
        /// </summary>
        private const int NicOpenRetryMs = 5000;
        /// <summary>
        /// Only counts attempts to open a real socket; lookups answered from the cache or refused
        /// by back-off are not counted.
        /// </summary>
        private int m_nicOpenAttempts;
        private readonly SocketAddressCache m_addressCache = new SocketAddressCache();
        /// <summary>
        /// One sequence counter per output universe index, advanced in sendPacket.
        /// </summary>
        private readonly SequenceCounters m_sequences = new SequenceCounters(ACN_OUT_UNIVERSES, false);
        /// <summary>
        /// Sync state keyed by the card string passed to Sync, with an empty string for null.
        /// </summary>
        private readonly ConcurrentDictionary<string, CardSync> m_cardSync = new ConcurrentDictionary<string, CardSync>();
        /// <summary>
        /// Holds the preferred adapter and chooses the main and per-NIC output adapters; this class
        /// only delegates to it.
        /// </summary>
        private readonly ServerNetworkBinding m_netBinding;
        #endregion

        // 32768 is the configured output universe capacity.
        // The input sACN universe count is 128.
        public const int ACN_OUT_UNIVERSES = 32768;
        /// <summary>
        /// Size of m_inputUniversesInfo, so valid input indexes are 0 to 127.
        /// </summary>
        public const int ACN_IN_UNIVERSES = 128;
        public const int ACN_LAST_UNIVERSE_INDEX = 63999;

        /// <summary>
        /// Added to a 0-based input index plus one to get the sACN universe number, e.g. offset 10
        /// maps index 0 to universe 11.
        /// </summary>
        private int m_inputUniverseOffset;
        /// <summary>
        /// Same mapping for output: index o is sent as universe o + 1 + offset.
        /// </summary>
        private int m_outputUniverseOffset;

        /// <summary>
        /// Shared with the input consumers; received data is written here and its per-universe read
        /// counters drive the auto-subscribe logic in the timer tick.
        /// </summary>
        private DMXUniversesBuffer m_dmxDataBuffer;
        private System.Windows.Forms.Timer m_updateTimer;
        private Guid m_sessionGuid;
        private List<UniverseInfo> m_inputUniversesInfo;
        /// <summary>
        /// Guards m_streamerSocket while it is created, closed or used to join and drop universes.
        /// </summary>
        private object m_streamerLock;
        private StreamingAcnSocket m_streamerSocket;
        private SubsystemStatus m_status;
        private SubsystemStatus m_inputStatus;
        private NetworkAdapter m_networkAdapter;
        /// <summary>
        /// Also used as its own lock, and its count decides whether the NewPacket handler is
        /// attached.
        /// </summary>
        private List<object> m_registeredInputConsumers = new List<object>();
        private byte m_priority;

        /// <summary>
        /// The timer is created but not started; it starts only when CurNetworkAdapter opens a
        /// socket on a connected adapter.
        /// </summary>
        public ACNServer(DMXUniversesBuffer dmxInBuffer)
        {
            m_dmxDataBuffer = dmxInBuffer;
            m_status = new SubsystemStatus();
            m_inputStatus = new SubsystemStatus();
            m_streamerLock = new object();
            // Generated once per server, so packets this server sends can be recognised when they
            // loop back as input.
            m_sessionGuid = Guid.NewGuid();
            m_netBinding = new ServerNetworkBinding("sACN");
            // The E1.31 default priority.
            m_priority = 100;

            // Every slot is created up front, so index checks against Count cover the whole input
            // range.
            m_inputUniversesInfo = new List<UniverseInfo>(ACN_IN_UNIVERSES);
            for (int i = 0; i < ACN_IN_UNIVERSES; ++i)
                m_inputUniversesInfo.Add(new UniverseInfo());

            // A Windows Forms timer, so Tick runs on the UI thread, once a second.
            m_updateTimer = new System.Windows.Forms.Timer();
            m_updateTimer.Interval = 1000;
            m_updateTimer.Tick += new EventHandler(m_updateTimer_Tick);
        }

        /// <summary>
        /// Display numbering starts at 1, matching the +1 used for every universe number on the
        /// wire.
        /// </summary>
        public int FirstUniverseDisplayOffset => 1;
        public int FirstOutputUniverseOffset => m_outputUniverseOffset;
        /// <summary>
        /// Broadcast is the default; tryGetRoute turns a broadcast address into the universe's
        /// multicast address.
        /// </summary>
        public string DefaultOutputIP => IPAddress.Broadcast.ToString();
        public int NbUniversesPerGroup { get; set; }

        /// <summary>
        /// Input universes are saved as a list of subscribed indexes only; unsubscribed ones leave
        /// no entry.
        /// </summary>
        public void savePreferences(XmlNode node)
        {
            // Thin adapter onto the extracted binding 
            m_netBinding.save(node, CurNetworkAdapter);
            XmlHelpers.setChildValue(node, "outputUniverseOffset", m_outputUniverseOffset);
            XmlHelpers.setChildValue(node, "inputUniverseOffset", m_inputUniverseOffset);
            XmlHelpers.setChildValue(node, "nbUniversesPerGroup", NbUniversesPerGroup);
            saveInputUniverses(XmlHelpers.createChild(node, "inputsUniverses"));
        }

        /// <summary>
        /// Any child that is missing keeps the current value, so loading a partial node changes
        /// only what it names.
        /// </summary>
        public void loadPreferences(XmlNode node)
        {
            // Thin adapter onto the extracted binding.
            m_netBinding.load(node);
            // Offsets are read as doubles and truncated to int, e.g. 10.7 becomes 10.
            m_outputUniverseOffset = (int)XmlHelpers.getOptionalChildAsDouble(node, "outputUniverseOffset", m_outputUniverseOffset);
            m_inputUniverseOffset = (int)XmlHelpers.getOptionalChildAsDouble(node, "inputUniverseOffset", m_inputUniverseOffset);
            NbUniversesPerGroup = XmlHelpers.getOptionalChildAsInt(node, "nbUniversesPerGroup", NbUniversesPerGroup);
            var child = XmlHelpers.getOptionalChild(node, "inputsUniverses");
            // Loading only sets the universes it lists; it does not clear flags on others and does
            // not join or drop them on the socket.
            if (child != null) loadInputUniverses(child);
        }

        public SubsystemStatus Status => m_status;
        public SubsystemStatus InputStatus => m_inputStatus;

        public bool IsOutputActive => m_isOutputActive;

        /// <summary>
        /// Throws for indexes outside 0..127 instead of clamping.
        /// </summary>
        public bool isInputUniverseSubscribed(int universe)
        {
            if (universe < 0 || universe >= m_inputUniversesInfo.Count)
                throw new Exception("Out of range universe");

            return m_inputUniversesInfo[universe].subscribed;
        }

        public void setInputUniverseSubscribed(int universe, bool subscribed)
        {
            if (universe < 0 || universe >= m_inputUniversesInfo.Count)
                throw new Exception("Out of range universe");

            // Returning early here keeps a repeated call from joining or dropping the same
            // multicast group twice.
            if (m_inputUniversesInfo[universe].subscribed == subscribed)
                return;
            // The flag changes even with no socket open, so a later initSocket or resubscribe
            // picks it up; it also stays changed if the join or drop below fails.
            m_inputUniversesInfo[universe].subscribed = subscribed;

            lock (m_streamerLock)
            {
                if (m_streamerSocket != null)
                {
                    try
                    {
                        // Index i is joined as universe i + 1 + input offset, e.g. offset 0 and
                        // index 4 give universe 5.
                        if (subscribed)
                            m_streamerSocket.JoinDmxUniverse(universe + 1 + m_inputUniverseOffset);
                        else
                            m_streamerSocket.DropDmxUniverse(universe + 1 + m_inputUniverseOffset);
                    }
                    catch (Exception ex)
                    {
                        // A failure is recorded on both statuses and the flag is not rolled back.
                        InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "infUniveserUnsubscribeFail", ex);
                    }
                }
            }
        }

        //----------------------------------------------------------------------------
        //
        //                 Output Universe Offset accessors and Events
        //
        private OutputUniverseOffsetChangeHandler m_outputUniverseOffsetChange;

        /// <summary>
        /// Lock-free add: it combines the handler with the value it read and retries when
        /// CompareExchange shows another thread changed the field in the meantime.
        /// </summary>
        public event OutputUniverseOffsetChangeHandler OutputUniverseOffsetChange {
            add {
                OutputUniverseOffsetChangeHandler prev = this.m_outputUniverseOffsetChange;
                OutputUniverseOffsetChangeHandler oldValue;
                do {
                    oldValue = prev;
                    var newValue = (OutputUniverseOffsetChangeHandler)Delegate.Combine(oldValue, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref this.m_outputUniverseOffsetChange, newValue, oldValue);
                } while ((object)prev != (object)oldValue);
            }
            // Same retry loop as add, using Delegate.Remove.
            remove {
                OutputUniverseOffsetChangeHandler prev = this.m_outputUniverseOffsetChange;
                OutputUniverseOffsetChangeHandler oldValue;
                do {
                    oldValue = prev;
                    var newValue = (OutputUniverseOffsetChangeHandler)Delegate.Remove(oldValue, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref this.m_outputUniverseOffsetChange, newValue, oldValue);
                } while ((object)prev != (object)oldValue);
            }
        }
        /// <summary>
        /// A change of value alone also retires the cached headers and multicast addresses, since
        /// buildPacket and multicastDestination compare their set's Offset with the current value.
        /// </summary>
        public int OutputUniverseOffset {
            get => m_outputUniverseOffset;
            set {
                if (m_outputUniverseOffset == value)
                    return;

                m_outputUniverseOffset = value;
                // Handlers get the new offset; setting the same value does not raise the event.
                if (this.m_outputUniverseOffsetChange != null) this.m_outputUniverseOffsetChange(this, m_outputUniverseOffset);
            }
        }

        /// <summary>
        /// Add an input consumer. The subscribe operation is called by the first consumer.
        /// </summary>
        /// <param name="o">The consumer, used only to count.</param>
        public void registerInputConsumer(object o)
        {
            // Duplicate registrations are ignored, so only the first distinct consumer triggers
            // the subscribe work.
            bool firstConsumer = false;
            lock (m_registeredInputConsumers)
            {
                if (!m_registeredInputConsumers.Contains(o))
                {
                    // Read before Add, so it is true only when the list was empty before this
                    // consumer.
                    firstConsumer = m_registeredInputConsumers.Count == 0;
                    m_registeredInputConsumers.Add(o);
                }
            }

            if (firstConsumer)
            {
                lock (m_streamerLock)
                {
                    // With no socket open yet, initSocket attaches the handler and subscribes
                    // later because it checks the consumer count.
                    if (m_streamerSocket != null)
                    {
                        // Refresh the DMX read counter for each universe to consider all packets as new.
                        for (int i = 0; i < m_inputUniversesInfo.Count; ++i)
                            m_inputUniversesInfo[i].lastDmxBufferReadCounter = m_dmxDataBuffer.readCounter(i);

                        // The handler is attached only here and in initSocket, both when consumers
                        // exist, which keeps one attachment per socket.
                        m_streamerSocket.NewPacket += m_streamerSocket_NewPacket;
                        internalSubscribeToAllInputUniverses();
                    }
                }
            }
        }
        /// <summary>
        /// Remove an input consumer. The unsubscribe operation is called by the last consumer.
        /// </summary>
        /// <param name="o">The consumer, used only to count.</param>
        public void unregisterInputConsumer(object o)
        {
            // Unknown consumers are ignored, so unregistering twice never triggers the
            // unsubscribe.
            bool lastConsumer = false;
            lock (m_registeredInputConsumers)
            {
                if (m_registeredInputConsumers.Contains(o))
                {
                    m_registeredInputConsumers.Remove(o);
                    lastConsumer = m_registeredInputConsumers.Count == 0;
                }
            }

            if (lastConsumer)
            {
                lock (m_streamerLock)
                {
                    if (m_streamerSocket != null)
                    {
                        // Must match the attach done for the first consumer, otherwise NewPacket
                        // would keep writing into the buffer.
                        m_streamerSocket.NewPacket -= m_streamerSocket_NewPacket;
                        internalUnsubscribeToAllInputUniverses();
                    }
                }
            }
        }

        /// <summary>
        /// Changing the offset resubscribes: all subscribed universes are dropped under the old
        /// numbering and joined under the new.
        /// </summary>
        public int InputUniverseOffset
        {
            get { return m_inputUniverseOffset; }

            set
            {
                if (m_inputUniverseOffset == value)
                    return;

                // Must run before the assignment, because it computes universe numbers from the
                // current offset.
                internalUnsubscribeToAllInputUniverses();
                m_inputUniverseOffset = value;
                internalSubscribeToAllInputUniverses();
            }
        }

        public event EventHandler<byte> PriorityChanged;
        /// <summary>
        /// Changing the priority also rebuilds the header set on the next buildPacket, because
        /// Priority is part of its key.
        /// </summary>
        public byte Priority {
            get { return m_priority; }
            set {
                if (m_priority == value)
                    return;
                m_priority = value;
                PriorityChanged?.Invoke(this, m_priority);
            }
        }

        #endregion

        public string PreferredNetworkAdapterMAC
        { get { return m_netBinding.PreferredMAC; } }
        public string PreferredNetworkAdapterIP
        { get { return m_netBinding.PreferredIP; } }

        public ServerNetworkBinding NetBinding
        { get { return m_netBinding; } }

        /// <summary>
        /// Reopens only when errors are pending, or when a non-null adapter differs from the
        /// current one or has no open socket; otherwise it does nothing.
        /// </summary>
        public NetworkAdapter CurNetworkAdapter
        {
            get { return m_networkAdapter; }
            set
            {
                try
                {
                    if (Status.HasErrors || (value != null && !(m_streamerSocket != null && m_networkAdapter == value)))
                    {
                        // Everything is closed before the new adapter is stored, so the old socket
                        // and NIC sockets never run alongside the new ones.
                        stop();

                        m_networkAdapter = value;
                        // A disconnected adapter is still stored but gets no socket and no timer,
                        // only an error.
                        if (m_networkAdapter.connected)
                        {
                            initSocket();
                            m_updateTimer.Start();
                        }
                        else
                        {
                            InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
                                Localizer.T("networkAdapterNotConnected", "The selected network adapter is not connected."), "");
                        }
                    }
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    // Socket errors are turned into a status by OutputManager; anything else
                    // becomes a generic adapter error.
                    InputStatus.Error = Status.Error = OutputManager.NetworkExceptionToErrorStatus(ex);
                }
                catch (Exception ex)
                {
                    InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "networkAdapterNoSelected", ex);
                }
            }
        }

        // Keeps the eligible output adapters by MAC; their sockets are opened lazily on first use.
        private void setNicAdapters(List<NetworkAdapter> a)
        {
            // Adapters without an IP or MAC are skipped, and a later adapter with the same MAC
            // replaces an earlier one.
            var m = new Dictionary<string, NetworkAdapter>();
            if (a != null) foreach (var x in a)
                if (x != null && !string.IsNullOrEmpty(x.ip) && !string.IsNullOrEmpty(x.mac)) m[x.mac] = x;
            // Swapping the adapter set closes every open NIC socket, so the next lookup opens
            // sockets for the new set.
            lock (m_nicStreamersLock) { m_nicAdapters = m; closeNicStreamersLocked(); }
        }

        // Test seam: count of real NIC socket open attempts.
        internal int NicOpenAttemptsForTests { get { return m_nicOpenAttempts; } }

        // Returns the output socket for the NIC with the given MAC, opening it lazily on that NIC's IP.
        // A NIC that cannot be opened is not cached and is retried after NicOpenRetryMs.
        private StreamingAcnSocket selectNicStreamer(string mac)
        {
            // Null or empty MAC means no NIC socket; tryGetRoute then keeps the main socket.
            if (string.IsNullOrEmpty(mac)) return null;
            StreamingAcnSocket existing;
            // Lock-free read of the published snapshot; most calls end here once the socket is
            // open.
            if (m_nicStreamers.TryGetValue(mac, out existing)) return existing;   // hot path
            StreamingAcnSocket made;
            NetworkAdapter adapter;
            long notBefore;
            lock (m_nicStreamersLock)
            {
                // Checked again under the lock because another thread may have opened the same NIC
                // since the first read.
                if (m_nicStreamers.TryGetValue(mac, out made)) return made;   // lost the open race
                if (!m_nicAdapters.TryGetValue(mac, out adapter)) return null;
                // Back-off: a NIC that failed at tick 10,000 is refused until 15,000, so calls at
                // 13,000 return null without trying to open.
                if (m_nicFailedAt.TryGetValue(mac, out notBefore) && Environment.TickCount64 - notBefore < NicOpenRetryMs) return null;
                StreamingAcnSocket sock = null;
                try
                {
                    // Counted before the constructor so a failure in creating the socket is
                    // counted too.
                    m_nicOpenAttempts++;
                    sock = new StreamingAcnSocket(m_sessionGuid, "ELM-J-");
                    // Opened with false, where initSocket passes true to the main socket; the
                    // universe counts are the same.
                    sock.Open(System.Net.IPAddress.Parse(adapter.ip), false, ACN_IN_UNIVERSES, ACN_OUT_UNIVERSES);
                    // A new dictionary is built and assigned, never mutated in place, so lock-free
                    // readers never see a partly updated map.
                    var next = new Dictionary<string, StreamingAcnSocket>(m_nicStreamers); next[mac] = sock;
                    m_nicStreamers = next;            // published snapshot
                    m_nicFailedAt.Remove(mac);
                    Log.Info($"NIC sACN output opened {adapter.ip} ({adapter.mac})");
                    made = sock;
                }
                catch (Exception ex)
                {
                    try { sock?.Close(); } catch { }
                    // Only the first failure since the last success or close is logged; later
                    // retries fail quietly.
                    bool first = !m_nicFailedAt.ContainsKey(mac);
                    // The time is rewritten on every failure, so each failed retry starts a new
                    // 5-second wait.
                    m_nicFailedAt[mac] = Environment.TickCount64;   // back off; re-tried after NicOpenRetryMs
                    if (first) Log.Warn($"NIC sACN output open failed {adapter.ip} ({adapter.mac}): {ex.Message}");
                    made = null;
                }
                // Returns null on failure, which sends callers back to the main socket.
                return made;
            }
        }

        // Test seam: resolves a MAC to its lazily-opened per-NIC streamer.
        internal StreamingAcnSocket SelectNicStreamerForTests(string mac) { return selectNicStreamer(mac); }

        // Tear down the NIC streamers under the same lock as selectNicStreamer.
        private void closeNicStreamers() { lock (m_nicStreamersLock) closeNicStreamersLocked(); }

        // PRECONDITION:caller holds m_nicStreamersLock. Close, do not only drop: a dropped-but-open
        // socket leaks the UDP port for the process lifetime.
        private void closeNicStreamersLocked()
        {
            // The empty map is published before the old sockets are closed, so later lookups open
            // fresh sockets instead of returning closed ones.
            var old = m_nicStreamers;
            m_nicStreamers = new Dictionary<string, StreamingAcnSocket>();
            // Errors while closing one socket are swallowed so the remaining sockets are still
            // closed.
            foreach (var s in old.Values) { try { s.Shutdown(System.Net.Sockets.SocketShutdown.Both); s.Close(500); } catch { } }
            // Clearing the failure times lets the next open of a NIC try at once.
            m_nicFailedAt.Clear();   // a fresh stop()/start() retries broken NICs
            // m_nicAdapters is deliberately kept so the sockets can be re-opened.
        }

        /// <summary>
        /// Called with the new m_networkAdapter already set; opens the main socket on its IP and
        /// clears earlier errors.
        /// </summary>
        private void initSocket()
        {
            lock (m_streamerLock)
            {
                // Same session GUID as the NIC sockets, so input from any of them can be
                // recognised as this server's own.
                m_streamerSocket = new StreamingAcnSocket(m_sessionGuid, "ELM-J-");
                m_streamerSocket.UnhandledException += M_streamerSocket_UnhandledException;
                // Errors only go to Status after Open, so a failure here reaches the
                // CurNetworkAdapter catch blocks and the old errors are not cleared.
                m_streamerSocket.Open(System.Net.IPAddress.Parse(m_networkAdapter.ip), true, ACN_IN_UNIVERSES, ACN_OUT_UNIVERSES);

                Status.clearError();
                InputStatus.clearError();

                // The count is read outside its own lock here, under m_streamerLock only.
                if (m_registeredInputConsumers.Count > 0)
                {
                    m_streamerSocket.NewPacket += m_streamerSocket_NewPacket;
                    internalSubscribeToAllInputUniverses();
                }
            }
        }

        /// <summary>
        /// Raised by the socket for exceptions it cannot handle itself; reported on both statuses.
        /// </summary>
        private void M_streamerSocket_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
                "networkInterfaceNotSelected", e.ExceptionObject as System.Exception);
        }

        /// <summary>
        /// Zero means sync is off. Otherwise it is the first output universe number, e.g. output
        /// offset 10 gives sync universe 11.
        /// </summary>
        private int SynchronizationUniverse => (SyncActive && m_networkAdapter != null && m_networkAdapter.type != NetworkInterfaceType.Loopback)
            ? FirstOutputUniverseOffset + 1 : 0;

        // Test seam: read-only session id.
        internal Guid SessionGuidForTests { get { return m_sessionGuid; } }

        // Resolves the socket and destination for a card: its own NIC socket when the card names an
        // open NIC, otherwise the main streamer socket.
        bool OutputServer.tryGetRoute(OutputManager.UniverseOutputConfig c, ref OutputRoute route)
        {
            // The fields are copied into locals once so the rest of the method works on one
            // consistent socket and adapter.
            StreamingAcnSocket streamer = m_streamerSocket;
            NetworkAdapter na = m_networkAdapter;
            string cardMac = na?.mac ?? "";
            string cardIp = na?.ip ?? "";
            string name = c.NicName;
            // A card naming the main adapter's MAC, or no NIC, uses the main socket; any other
            // name tries that NIC's own socket.
            if (name != null && (na == null || name != na.mac))
            {
                StreamingAcnSocket perCard = selectNicStreamer(name);
                // The card key becomes the NIC MAC and the label its IP, or the name itself if the
                // adapter is no longer listed.
                if (perCard != null) { streamer = perCard; cardMac = name;
                    NetworkAdapter fa; cardIp = m_nicAdapters.TryGetValue(name, out fa) ? fa.ip : name; }
            }
            // No socket at all means this universe cannot be routed right now.
            if (streamer == null) return false;
            // One sender per socket, reused across all packets and cards routed through it.
            route.Sender = s_senders.GetValue(streamer, s_createSender);
            route.CardKey = cardMac;
            route.CardLabel = cardIp;
            route.Fanout = null;
            System.Net.IPAddress addr = c.ComputedIPAddress;
            // On a loopback adapter every configured address is replaced, so the destination is
            // decided below.
            if (na != null && na.type == NetworkInterfaceType.Loopback) addr = System.Net.IPAddress.Loopback;
            // None and broadcast both mean "no unicast target", so the universe's multicast group
            // is used.
            if (addr == System.Net.IPAddress.None || addr == System.Net.IPAddress.Broadcast)
            { route.Destination = multicastDestination(c.Universe); return true; }
            // Loopback, including the forced value from a loopback adapter, is sent to broadcast
            // on the sACN port 5568.
            if (addr == System.Net.IPAddress.Loopback) addr = System.Net.IPAddress.Broadcast;
            // Unicast addresses go through the cache so the socket address is not rebuilt for each
            // packet.
            route.Destination = m_addressCache.Get(addr, 5568);
            return true;
        }

        // Multicast destination of a 0-based output universe, cached per output universe offset.
        private System.Net.SocketAddress multicastDestination(int universe)
        {
            // The offset is read once so the set check and the address built below use the same
            // value.
            int offset = m_outputUniverseOffset;
            var set = m_multicast;
            // A changed offset replaces the whole cache; concurrent callers may each build a set,
            // and the last assignment wins.
            if (set == null || set.Offset != offset) { set = m_multicast = new MulticastSet(offset); }
            var arr = set.ByUniverse;
            int u = universe;
            // Each address is built on first use and kept, e.g. index 0 with offset 10 gets the
            // multicast address of universe 11.
            return arr[u] ?? (arr[u] = new System.Net.IPEndPoint(
                Acn.Sockets.StreamingAcnSocket.GetUniverseAddress(universe + 1 + offset), 5568).Serialize());
        }

        // Builds a DMX data packet into the frame from the cached 125-byte header and the universe data.
        // Returns the packet length.
        int OutputServer.buildPacket(OutputManager.UniverseOutputConfig c, UniverseBuffer uf, byte[] frame)
        {
            // The configured universe is used as a direct index into the 32768-slot header array.
            int o = c.Universe;
            int offset = m_outputUniverseOffset;
            byte pr = m_priority;
            int sync = SynchronizationUniverse;
            var set = m_headerSet;
            // All four keys are compared, so a priority, offset or sync change invalidates every
            // cached header at once.
            if (set == null || set.Offset != offset || set.Priority != pr || set.Sync != sync)
            { set = m_headerSet = new HeaderSet(offset, pr, sync); }
            byte[][] hs = set.Headers;
            int u = o;
            // Each header is built once per set on first use, with the universe number o + 1 +
            // offset and the current priority and sync universe.
            byte[] h = hs[u] ?? (hs[u] = SacnPacketTemplate.BuildDataHeader(m_sessionGuid, "ELM-J",
                (short)(o + 1 + offset), pr, (short)sync));
            byte[] uframe = uf.Buffer;
            // The frame must hold at least 125 bytes plus the universe buffer; nothing here checks
            // its size.
            System.Buffer.BlockCopy(h, 0, frame, 0, 125);
            System.Buffer.BlockCopy(uframe, 0, frame, 125, uframe.Length);
            // Length is the header plus the data, e.g. a 100-byte buffer gives a 225-byte packet.
            return 125 + uframe.Length;
        }

        // Stamps the per-universe sequence byte and counts the sent packet.
        void OutputServer.sendPacket(OutputManager.UniverseOutputConfig c, byte[] frame, int n)
        {
            // Each universe has its own counter, so the sequence byte advances independently per
            // universe.
            frame[0x6F] = m_sequences.Next(c.Universe);
            // Only marks activity for the timer tick; the datagram itself is sent by the caller.
            m_isOutputting = true;
            // The running total also throttles the debug log to one line per 1000 packets.
            long total = System.Threading.Interlocked.Increment(ref m_packetsSentSinceTick);
            if (Log.MinLevel <= LogLevel.Debug && (total % 1000 == 0))
                Log.Debug($"SegueSendRender in WOPACK {c.Universe + 1 + m_outputUniverseOffset}");
        }

        /// <summary>
        /// Sync is used only when this is set and SynchronizationUniverse is non-zero.
        /// </summary>
        public bool SyncActive { get; set; }

        ISyncSource OutputServer.SyncSource { get { return this; } }

        // Sends one sync packet for the given card on its own NIC socket (or the main socket for the
        // primary card) to the sync universe multicast address.
        void ISyncSource.Sync(string cardIp)
        {
            // Returns without sending while sync is off or the adapter is loopback.
            int su = SynchronizationUniverse;
            if (su == 0) return;
            StreamingAcnSocket streamer;
            // The primary card uses the main socket; other cards are looked up in the open NIC
            // sockets, and nothing is sent if none is found.
            if (CardAddressing.IsPrimaryCard(cardIp, m_networkAdapter))
                streamer = m_streamerSocket;
            else if (!m_nicStreamers.TryGetValue(cardIp, out streamer)) return;   // card NIC not open here
            if (streamer == null) return;

            // Per-card sync state.
            var d = m_cardSync.GetOrAdd(cardIp ?? "", delegate { return new CardSync(); });
            // The packet, destination and sequence counter are rebuilt when the sync universe
            // changes, which also restarts that card's sequence.
            if (d.Packet == null || d.Universe != su)
            {
                d.Packet = SacnPacketTemplate.BuildSync(m_sessionGuid, (short)su);
                d.Destination = new IPEndPoint(StreamingAcnSocket.GetUniverseAddress(su), 5568).Serialize();
                d.Sequence = new SequenceCounters(1, false);
                d.Universe = su;
            }
            // The sequence byte is stamped in place on the cached packet before each send.
            d.Packet[SacnPacketTemplate.SyncSequenceOffset] = d.Sequence.Next(0);
            // The same per-socket sender cache as data output is used, so sync and data share one
            // sender per socket.
            s_senders.GetValue(streamer, s_createSender).Send(d.Packet, d.Packet.Length, d.Destination);
        }

        //----------------------------------------------------------------------------
        //
        //                 OutputServer start/stop 
        //
        public void start(List<NetworkAdapter> adapters)
        {
            // A failed selection is recorded, but the NIC adapters are still set below.
            try { CurNetworkAdapter = m_netBinding.select(adapters); }
            catch (Exception ex) { Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "networkAdapterNoSelected", ex); }
            // The per-NIC list is derived from the adapters and the chosen main adapter; it only
            // stores them, and sockets open on first use.
            setNicAdapters(new List<NetworkAdapter>(m_netBinding.OutputSendAdapters(adapters, CurNetworkAdapter)));
        }

        public void stop()
        {
            // stop will be called by the network monitor thread, thus, all ACN stop operations must be thread safe.
            m_updateTimer.Stop();

            // Checked again under the lock; the first check only skips the lock when no socket
            // exists.
            if (m_streamerSocket != null)
            {
                lock (m_streamerLock)
                {
                    try
                    {
                        // Detaches only if consumers exist, matching the condition under which
                        // initSocket and registerInputConsumer attach.
                        if (m_registeredInputConsumers.Count > 0)
                            m_streamerSocket.NewPacket -= m_streamerSocket_NewPacket;
                        m_streamerSocket.UnhandledException -= M_streamerSocket_UnhandledException;
                        m_streamerSocket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        m_streamerSocket.Close(500);
                    }
                    catch (Exception) { }
                    // Set to null even if closing failed, so later calls treat the server as
                    // stopped.
                    m_streamerSocket = null;
                }
            }

            // Tear down the NIC output sockets after the main socket is closed.
            closeNicStreamers();
            // Cached sync packets are dropped, so sync state is rebuilt for the next set of
            // sockets.
            m_cardSync.Clear();
            // Only Status is cleared here; InputStatus keeps its last error until a new socket
            // opens.
            Status.clearError();
        }

        //----------------------------------------------------------------------------
        //
        //                 input universes loading/saving helpers
        //

        private void saveInputUniverses(XmlNode node)
        {
            // The list position is written as the index attribute, which loadInputUniverses reads
            // back.
            int i = 0;
            foreach (var universe in m_inputUniversesInfo)
            {
                if (universe.subscribed)
                {
                    XmlNode n = XmlHelpers.createChild(node, "inputUniverse");
                    XmlHelpers.setAttribute(n, "index", i);
                    XmlHelpers.setAttribute(n, "subscribed", true);
                }
                i++;
            }
        }

        private void loadInputUniverses(XmlNode node)
        {
            // Other child elements are skipped, so unrelated data under the same node does not
            // affect the input flags.
            foreach (XmlNode n in node.ChildNodes)
            {
                // Don't get confused between universe and demultiplexing universe. Ignore everything else.
                if (n.Name == "inputUniverse")
                {
                    // A missing index attribute is mandatory and fails the load, while
                    // out-of-range values are ignored below.
                    int i = XmlHelpers.getMandatoryAttributeAsInt(n, "index");
                    if (i >= 0 && i < m_inputUniversesInfo.Count)
                        m_inputUniversesInfo[i].subscribed = XmlHelpers.getOptionalAttributeAsBool(n, "subscribed", m_inputUniversesInfo[i].subscribed);
                }
            }
        }

        /// <summary>
        /// Filters incoming DMX packets and writes accepted ones into the shared buffer by 0-based
        /// input index.
        /// </summary>
        private void m_streamerSocket_NewPacket(object sender, NewPacketEventArgs<DmxPacket> e)
        {
            InputStatus.clearError();
            // Drops this server's own packets looped back through multicast, recognised by the
            // session GUID.
            if (e.Packet.Root.SenderId == m_sessionGuid)
                return;
            // Wire universes count from 1, so universe 11 becomes 10 here.
            int universe = e.Packet.Framing.Universe - 1;
            // Keeps only universes in the 128-wide input window, e.g. with offset 10 only wire
            // universes 11 to 138 pass.
            if (universe < m_inputUniverseOffset || universe >= m_inputUniverseOffset + m_inputUniversesInfo.Count)
                return;
            // After this step the value is the input index, e.g. wire universe 11 with offset 10
            // gives index 0.
            universe -= m_inputUniverseOffset;
            // Packets with priority 0 are ignored.
            if (e.Packet.Framing.Priority > 0)
            {
                // Only packets whose first data byte is zero are written, starting after that
                // byte; an empty data array is treated as zero.
                int seqNo = e.Packet.Dmx.Data.Length == 0 ? 0 : e.Packet.Dmx.Data[0];
                if (seqNo == 0)
                    m_dmxDataBuffer.write(universe, e.Packet.Dmx.Data, 1, e.Packet.Dmx.Data.Length - 1);
            }
        }

        // Re-applies the current adapter when errors are pending and the adapter is connected.
        public void retryOnErrors()
        {
            // The self-assignment passes the setter's check because errors are pending, so it
            // forces stop and a new socket.
            if (Status.HasErrors && (m_networkAdapter?.connected ?? false))
                CurNetworkAdapter = CurNetworkAdapter;   // setter -> stop()+initSocket()
        }

        /// <summary>
        /// Runs on the UI timer. It turns the output flag that sendPacket set during the
        /// interval into IsOutputActive, then clears it for the next interval.
        /// </summary>
        private void m_updateTimer_Tick(object sender, EventArgs e)
        {
            // Output counts as active for the next second only if at least one packet was sent
            // during this one.
            m_isOutputActive = m_isOutputting;
            m_isOutputting = false;

            // Swapped to zero atomically so packets counted during the log are kept for the next
            // tick.
            long sentSinceTick = System.Threading.Interlocked.Exchange(ref m_packetsSentSinceTick, 0);
            if (m_isOutputActive || sentSinceTick > 0)
                Log.Info($"SigImpl outRect, packets sent in interval={m_isOutputActive}, count={sentSinceTick / 3d}, errors={Status.HasErrors}");

            if (Status.HasErrors)
                Log.Warn($"SeqReceive Error: " + Status.Error?.Title);

            // Auto-subscription only runs while input consumers are registered.
            if (m_registeredInputConsumers.Count > 0)
            {
                for (int i = 0; i < m_inputUniversesInfo.Count; ++i)
                {
                    // The dmx data buffer is written when new packets are received. We use this property to detect new DMX data.
                    bool active = m_inputUniversesInfo[i].lastDmxBufferReadCounter != m_dmxDataBuffer.readCounter(i);
                    // A universe whose read counter moved since the last tick is subscribed, and
                    // one that did not move is dropped.
                    if (active != m_inputUniversesInfo[i].subscribed)
                        setInputUniverseSubscribed(i, active);

                    // The baseline is refreshed every tick, so each comparison covers one timer
                    // interval.
                    m_inputUniversesInfo[i].lastDmxBufferReadCounter = m_dmxDataBuffer.readCounter(i);
                }
            }
        }

        /// <summary>
        /// Drops every subscribed universe under the current input offset on the main socket.
        /// </summary>
        private void internalUnsubscribeToAllInputUniverses()
        {
            // Copied to a local so a concurrent stop setting the field to null does not change the
            // socket mid-loop.
            StreamingAcnSocket streamer = m_streamerSocket;
            if (streamer == null)
                return;

            try
            {
                // The subscribed flags are kept, so a later subscribe rejoins the same universes.
                for (int i = 0; i < m_inputUniversesInfo.Count; ++i)
                    if (isInputUniverseSubscribed(i))
                        streamer.DropDmxUniverse(i + 1 + m_inputUniverseOffset);
            }
            catch (Exception ex)
            {
                InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "loopbackNotDetected", ex);
            }
        }

        private void internalSubscribeToAllInputUniverses()
        {
            StreamingAcnSocket streamer = m_streamerSocket;
            // A socket without a local endpoint is treated as not ready, and nothing is joined.
            if (streamer == null || streamer.LocalEndPoint == null)
                return;

            try
            {
                for (int i = 0; i < m_inputUniversesInfo.Count; ++i)
                    if (isInputUniverseSubscribed(i))
                        streamer.JoinDmxUniverse(i + 1 + m_inputUniverseOffset);
            }
            catch (Exception ex)
            {
                InputStatus.Error = Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "loopbackNotDetectedMessage", ex);
            }
        }

        /// <summary>
        /// Immutable key plus lazily filled header slots for all output universes; a new instance
        /// replaces the old one instead of being edited.
        /// </summary>
        private sealed class HeaderSet
        {
            public readonly int Offset;
            public readonly byte Priority;
            public readonly int Sync;
            /// <summary>
            /// One slot per output universe index; slots stay null until buildPacket first needs
            /// them.
            /// </summary>
            public readonly byte[][] Headers = new byte[ACN_OUT_UNIVERSES][];

            public HeaderSet(int offset, byte priority, int sync)
            {
                Offset = offset;
                Priority = priority;
                Sync = sync;
            }
        }

        /// <summary>
        /// Multicast socket addresses for one output offset, filled lazily per universe index.
        /// </summary>
        private sealed class MulticastSet
        {
            public readonly int Offset;
            /// <summary>
            /// Indexed by 0-based output universe, with the offset already applied to each address.
            /// </summary>
            public readonly System.Net.SocketAddress[] ByUniverse = new System.Net.SocketAddress[ACN_OUT_UNIVERSES];

            public MulticastSet(int offset)
            {
                Offset = offset;
            }
        }

        /// <summary>
        /// Mutable per-card sync state; Universe records which sync universe the packet and
        /// destination were built for.
        /// </summary>
        private sealed class CardSync
        {
            public int Universe;
            public byte[] Packet;
            public System.Net.SocketAddress Destination;
            public SequenceCounters Sequence;
        }

        /// <summary>
        /// Per-input-universe state used by the timer tick and the subscribe calls.
        /// </summary>
        class UniverseInfo
        {
            /// <summary>
            /// Buffer read counter seen at the last tick, used to spot new data.
            /// </summary>
            public long lastDmxBufferReadCounter;
            public bool subscribed;
        }
        /// <summary>
        /// Receives the server and the new output offset after each change.
        /// </summary>
        public delegate void OutputUniverseOffsetChangeHandler(ACNServer server, int offset);
    }
}
