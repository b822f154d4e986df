using System.Collections.Generic;
using System.Linq;
using ELM.Model.Diagnostics;

namespace ELM.Model.Output.Transport;

/// <summary>
/// Output transport: one daemon send thread per (card, lane), non-blocking, driven per rendered frame.
/// </summary>
/// <remarks>
/// The producing threads fold each packet into the card's frame through <see cref="Enqueue"/>; each card's
/// send threads perform the blocking sends, so a slow card holds up only itself.
/// </remarks>
internal sealed class OutputTransport : System.IDisposable
{
    /// <summary>
    /// Lanes a card gets when its link speed cannot be determined, and the least any probed card gets.
    /// </summary>
    public const int DefaultLanesPerCard = 4;

    /// <summary>
    /// Hard ceiling on lanes per card, whatever the resolver asks for: a larger value is clamped down to it.
    /// </summary>
    public const int MaxLanesPerCard = 31;

    /// <summary>
    /// Largest datagram length, in bytes.
    /// </summary>
    public const int MaxPacketLength = 700;

    /// <summary>
    /// Creates a transport that sizes each card's lanes from its link speed (see <see cref="LanesFor"/>).
    /// </summary>
    public OutputTransport() : this(LanesFor) { }

    /// <summary>
    /// Lanes for the card with key <paramref name="card"/>: sized from the link speed when the key is a MAC
    /// address of a local adapter, else <see cref="DefaultLanesPerCard"/>.
    /// </summary>
    public static int LanesFor(string card)
    {
        // Only a key that could be a 6- or 8-byte hardware address is looked up; any other card
        // key skips the adapter probe.
        if (!looksLikeMac(card))
            return DefaultLanesPerCard;
        try
        {
            // Adapter enumeration can fail on some hosts; those failures fall back to the default
            // rather than blocking card creation.
            return LanesForSpeed(linkSpeedOf(card), System.Environment.ProcessorCount);
        }
        catch(System.Exception e) when(e is System.Net.NetworkInformation.NetworkInformationException or System.PlatformNotSupportedException or System.InvalidOperationException)
        {
            return DefaultLanesPerCard;
        }
    }

    /// <summary>
    /// What each card of the selection will be given, as one line per card — for logging, so the bandwidth
    /// the user is about to ask for is visible in the transcript rather than discovered on the wire.
    /// </summary>
    public static string DescribeLanes(IEnumerable<NetworkAdapter> adapters)
    {
        // A null sequence or null entries give "default", so logging never throws on an empty
        // selection.
        List<string> lines = new List<string>();
        if(adapters != null)
            foreach(NetworkAdapter a in adapters)
                if(a != null)
                    lines.Add((a.name ?? a.mac ?? "(no name)") + "=" + LanesFor(a.mac).ToString());
        return lines.Count == 0 ? "default" : string.Join(", ", lines);
    }

    /// <summary>
    /// Lanes for a link of <paramref name="speedBitsPerSecond"/> on a host with
    /// <paramref name="processorCount"/> processors (<see cref="LanesBySpeed"/> holds the table).
    /// A link reporting no positive speed is treated as unknown, and receives the base allocation.
    /// </summary>
    internal static int LanesForSpeed(long speedBitsPerSecond, int processorCount)
    {
        // A negative speed from an unmatched adapter lands here as well, because linkSpeedOf
        // returns -1 when no MAC matches.
        if(speedBitsPerSecond <= 0)
            return DefaultLanesPerCard;
        int bySpeed = DefaultLanesPerCard;
        // The table is ordered fastest first, so the first row whose minimum is met wins; the
        // 1-bit row catches every positive speed.
        foreach((long minimumSpeed, int lanes) in LanesBySpeed)
            if(speedBitsPerSecond >= minimumSpeed)
            {
                bySpeed = lanes;
                break;
            }
        // Half the processors, at least 2 and at most MaxLanesPerCard. For example, 8 processors
        // on a 10 Gbit/s link give min(8, 4) = 4, and 32 processors give min(8, 16) = 8.
        int byHost = System.Math.Min(MaxLanesPerCard, System.Math.Max(2, processorCount / 2));
        // The final Max keeps any card with a known speed at DefaultLanesPerCard or above, even on
        // a host with few processors.
        return System.Math.Max(DefaultLanesPerCard, System.Math.Min(bySpeed, byHost));
    }

    // The cards indexed by their identity, mutated only by the producing thread; m_cardList is the
    // directory the senders read — republished whole when a card is added, so it is never mutated
    // under a reader.
    private readonly Dictionary<string, NicSender> m_cards = new Dictionary<string, NicSender>(System.StringComparer.Ordinal);
    private volatile NicSender[] m_cardList = System.Array.Empty<NicSender>();

    // Indexed by lane id (0..m_laneIdCount) — the card owning each lane id.
    private NicSender[] m_laneCard = System.Array.Empty<NicSender>();

    /// <param name="lanesResolver">
    /// How many transmit lanes each card uses — injected (not hard-wired) so tests can use a fixed,
    /// connection-independent count instead of probing <see cref="System.Net.NetworkInformation"/>.
    /// </param>
    internal OutputTransport(System.Func<string, int> lanesResolver)
    {
        m_lanesResolver = lanesResolver ?? throw new System.ArgumentNullException(nameof(lanesResolver));
    }

    /// <summary>One row per card, as the card's sender reports it.</summary>
    public IReadOnlyList<CardStats> Snapshot()
    {
        NicSender[] cards = m_cardList;
        List<CardStats> result = new List<CardStats>(cards.Length);
        foreach (NicSender card in cards)
            result.Add(card.Stats());
        return result;
    }

    /// <summary>
    /// Starts a new frame: advances the frame number and abandons whatever a card left unpublished.
    /// </summary>
    public void BeginFrame()
    {
        // The frame number is what Slot compares against, so it must advance before any card opens
        // a lane for the new frame.
        ++m_frame;
        foreach(NicSender c in m_cardList)
            c.AbandonUnpublished();
    }

    /// <summary>
    /// Routes one packet to the named card's NIC.
    /// </summary>
    public void Enqueue(in OutputRoute route, int chunkIndex, IPacketSource source, object tag)
    {
        if(m_disposed)
            return;
        NicSender card = cardFor(route);
        // Returns null when the lane's ring has no free slot; the packet is then counted as
        // skipped rather than waiting on the send thread.
        LaneFrame frame = card.Slot(chunkIndex, m_frame);
        if(frame == null)
        {
            card.CountDropped();
            return;
        }

        byte[] buffer = frame.Add(route, source, tag);
        // The source writes into the frame's buffer and Commit records the length it returns, so
        // Add and Commit must stay paired.
        frame.Commit(source.Write(tag, buffer));
    }

    /// <summary>Passes a sync request to the card with that key, if the transport has it.</summary>
    public void RequestSync(string cardKey, ISyncSource sync)
    {
        NicSender card;
        if(this.m_cards.TryGetValue(cardKey ?? "", out card))
            card.RequestSync(sync);
    }

    /// <summary>
    /// Ends the frame on every card, releasing their send threads.
    /// </summary>
    public void EndFrame()
    {
        // Inspection observes the directory the issuing loop is about to read, so it runs first.
        if(InspectLaneForTests != null || InspectSyncForTests != null)
            foreach(NicSender card in m_cardList)
                card.InspectForTests(InspectLaneForTests, InspectSyncForTests);

        // Every card is released with the same frame number, so a card that received no packets
        // this frame still ends it.
        foreach(NicSender c in m_cardList)
            c.EndFrame(m_frame);
    }

    /// <summary>Stops and joins every send thread.</summary>
    public void Dispose()
    {
        if(m_disposed)
            return;
        // The flag is set before stopping so a later Enqueue returns early instead of creating a
        // new card.
        m_disposed = true;
        NicSender[] cards = m_cardList;

        // Signal every card first so they all wind down in parallel, then share one deadline across the
        // joins — the worst case is one timeout for the set, not one per card.
        foreach(NicSender c in cards)
            c.SignalStop();
        // One Stopwatch frequency of ticks is one second, so the joins together wait at most about
        // a second.
        long deadline = System.Diagnostics.Stopwatch.GetTimestamp() + System.Diagnostics.Stopwatch.Frequency;
        foreach(NicSender c in cards)
            c.JoinUntil(deadline);
        m_cards.Clear();
        m_cardList = System.Array.Empty<NicSender>();
        m_laneCard = System.Array.Empty<NicSender>();
        // Resetting the id counter together with the lane array keeps every id below m_laneIdCount
        // indexable.
        m_laneIdCount = 0;
    }

    // The card-key length already proves the byte count, so only the hex digits need confirming. This
    // is only an identity lookup for the lane count, so a name accepted loosely is harmless.
    private static bool looksLikeMac(string key)
    {
        if(key == null || key.Length != 12 && key.Length != 16)
            return false;
        foreach(char c in key)
            if(!System.Uri.IsHexDigit(c))
                return false;
        return true;
    }

    private static long linkSpeedOf(string mac)
    {
        // PhysicalAddress.ToString gives uppercase hex with no separators, so it is compared
        // case-insensitively against the key.
        foreach(System.Net.NetworkInformation.NetworkInterface n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            if(string.Equals(n.GetPhysicalAddress().ToString(), mac, System.StringComparison.OrdinalIgnoreCase))
                return n.Speed;
        // -1 means no adapter matched; LanesForSpeed treats it as unknown.
        return -1;
    }

    // The lane-count resolver, the current frame number and the disposed flag.
    private readonly System.Func<string, int> m_lanesResolver; private long m_frame; private bool m_disposed;

    // Lane ids handed out so far; the next card's lanes start here.
    private int m_laneIdCount;

    /// <summary>
    /// Test-only observers: let tests see what the lanes will put on the wire, before each card's threads
    /// are released for the frame.
    /// </summary>
    internal System.Action<string, int, LaneFrame> InspectLaneForTests;
    internal System.Action<string, ISyncSource> InspectSyncForTests;

    internal bool IsDisposed { get { return this.m_disposed; } }
    internal NicSender[] Cards { get { return this.m_cardList; } }
    internal int LaneIdCount { get { return this.m_laneIdCount; } }

    internal bool TryGetCard(string cardKey, out NicSender card)
    {
        return this.m_cards.TryGetValue(cardKey ?? "", out card);
    }

    internal NicSender CardFor(in OutputRoute route)
    {
        return cardFor(route);
    }

    /// <summary>
    /// Opens lane <paramref name="id"/>'s slot for the current frame, exactly as the producing thread would,
    /// and returns it.
    /// </summary>
    internal LaneFrame BeginLane(int id, out NicSender card)
    {
        card = m_laneCard[id];
        // A lane id is global across the transport, so subtracting the card's base gives its index
        // within the card.
        return card.SlotAt(id - card.LaneIdBase, this.m_frame);
    }

    // Lanes are indexed by a LANE ID that runs across the whole transport, not within a card: with two
    // cards of four lanes, card 0's lanes are 0-3 and card 1's start at 4. Each card owns the contiguous
    // id range [LaneIdBase, LaneIdBase + Count). A card the transport has never seen is created here,
    // once per card for the transport's lifetime.
    private NicSender cardFor(in OutputRoute route)
    {
        string cardKey = route.CardKey ?? "";
        NicSender existing;
        if(m_cards.TryGetValue(cardKey, out existing))
            return existing;

        int lanes;
        try
        {
            // A resolver that returns 0, a negative number or more than the ceiling is clamped
            // into 1..MaxLanesPerCard.
            lanes = System.Math.Clamp(m_lanesResolver(cardKey), 1, MaxLanesPerCard);
        }
        catch (System.Exception e)
        {
            // Any resolver exception degrades to the default lane count, so one bad card key
            // cannot stop output.
            lanes = DefaultLanesPerCard;
            Log.Warn("Lane count for " + (route.CardLabel ?? cardKey) + " could not be determined (" + e.Message + "): using " + lanes.ToString());
        }

        NicSender created = new NicSender(cardKey, route.CardLabel ?? cardKey, lanes)
        {
            Index = this.m_cardList.Length,
            LaneIdBase = this.m_laneIdCount
        };

        // Id space is assigned first-come. An id stays bound to its lane and card for the transport's
        // whole life, so a grown array rebinds nothing.
        NicSender[] lanesById = new NicSender[this.m_laneIdCount + lanes];
        // Existing ids are copied unchanged, so lanes already bound keep their card; the new card
        // takes the next range. For example, with 4 lanes already bound, a new 6-lane card gets
        // ids 4..9.
        this.m_laneCard.CopyTo(lanesById, 0);
        for(int i = 0; i < lanes; ++i)
            lanesById[this.m_laneIdCount + i] = created;
        this.m_laneCard = lanesById;
        this.m_laneIdCount += lanes;

        // The dictionary entry is added before publishing, so a repeat lookup on this thread finds
        // the card.
        this.m_cards[cardKey] = created;
        NicSender[] cards = new NicSender[this.m_cardList.Length + 1];
        this.m_cardList.CopyTo(cards, 0);
        cards[cards.Length - 1] = created;
        this.m_cardList = cards;      // published last: Dispose and senders see a fully-built directory
        return created;
    }

    // Lanes by minimum link speed, fastest first.
    internal static readonly (long MinimumSpeed, int Lanes)[] LanesBySpeed = new[]
    {
        (10000000000L, 8),
        (2500000000L,  6),
        (1L,           DefaultLanesPerCard),
    };
}
