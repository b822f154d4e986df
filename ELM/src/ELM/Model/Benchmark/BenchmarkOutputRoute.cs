using System;
using System.Net;
using System.Threading;
using ELM.Model.Output;
using ELM.Model.Output.Transport;

namespace ELM.Model.Benchmark
{
    /// <summary>The seam the offline transport benchmark injects. Only tryGetRoute — which card, sender and
    /// destination a universe goes to — is replaced; every other member delegates to the wrapped
    /// OutputServer, so the shared per-universe state is not forked.</summary>
    internal sealed class BenchmarkOutputRoute : OutputServer
    {
        /// <summary>Port 9 (Discard, RFC 863) at the loopback address: a datagram sent here goes through the
        /// real UDP stack but is delivered to no one.</summary>
        public static readonly SocketAddress Nowhere = new IPEndPoint(IPAddress.Loopback, 9).Serialize();

        private readonly OutputServer m_inner;
        private readonly Card[] m_cards;
        /// <summary>
        /// Empty until SetSplit runs, so every universe initially routes to the last card.
        /// </summary>
        private int[] m_cardOfUniverse = Array.Empty<int>();

        public BenchmarkOutputRoute(OutputServer inner, params Card[] cards)
        {
            m_inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // tryGetRoute always indexes m_cards, so at least one card is required.
            if (cards == null || cards.Length == 0)
                throw new ArgumentException("BenchmarkOutputRoute needs at least one card.", nameof(cards));
            m_cards = cards;
        }

        /// <summary>How many cards the battery can vary.</summary>
        public int CardCount => m_cards.Length;

        /// <summary>The card at the given index.</summary>
        public Card CardAt(int index) => m_cards[index];

        /// <summary>
        /// Example: counts {2,3} with two cards gives map [0,0,1,1,1]. Negative counts count as
        /// zero. Counts for cards beyond m_cards are ignored, and their slots fall through to the
        /// last card.
        /// </summary>
        public void SetSplit(int[] counts)
        {
            int total = 0;
            foreach (int c in counts) total += Math.Max(0, c);

            // Never zero-length. An all-zero split yields [0], so universe 0 goes to the first
            // card.
            var map = new int[Math.Max(total, 1)];
            int i = 0;
            for (int card = 0; card < counts.Length && card < m_cards.Length; card++)
                for (int u = 0; u < Math.Max(0, counts[card]); u++)
                    map[i++] = card;
            for (; i < map.Length; i++)
                map[i] = m_cards.Length - 1;

            // A new array is published rather than mutated in place, so tryGetRoute on another thread
            // sees either the old map or the new one, never a partial one.
            Volatile.Write(ref m_cardOfUniverse, map);
        }

        // Pure delegation for everything except the routing method.
        public int FirstUniverseDisplayOffset => m_inner.FirstUniverseDisplayOffset;
        public int FirstOutputUniverseOffset => m_inner.FirstOutputUniverseOffset;
        public string DefaultOutputIP => m_inner.DefaultOutputIP;
        public SubsystemStatus Status => m_inner.Status;
        public void retryOnErrors() { /* a benchmark has no transports to retry */ }

        /// <summary>Routes each universe to the card SetSplit assigned it; universes outside the map go to the last card.</summary>
        bool OutputServer.tryGetRoute(OutputManager.UniverseOutputConfig config, ref OutputRoute route)
        {
            int[] map = Volatile.Read(ref m_cardOfUniverse);
            int u = config.Universe;
            // Negative universes and universes past the map fall back to the last card.
            Card card = m_cards[(u >= 0 && u < map.Length) ? map[u] : m_cards.Length - 1];
            route.CardKey = card.Key;
            route.CardLabel = card.Label;
            route.Sender = card.Sender;
            route.Destination = card.Destination;
            // Clears any fanout the caller's route may carry, so each universe goes to exactly one
            // destination.
            route.Fanout = null;
            return true;
        }

        int OutputServer.buildPacket(OutputManager.UniverseOutputConfig config, UniverseBuffer slot, byte[] buffer)
            => m_inner.buildPacket(config, slot, buffer);

        void OutputServer.sendPacket(OutputManager.UniverseOutputConfig config, byte[] buffer, int bytes)
            => m_inner.sendPacket(config, buffer, bytes);

        ISyncSource OutputServer.SyncSource => null;   // no sync source in the benchmark

        public sealed class Card
        {
            public string Key;
            public string Label;
            public IDatagramSender Sender;
            public SocketAddress Destination;
        }

        /// <summary>Diagnostics-only datagram sink: counts what would have been sent.</summary>
        public sealed class CountingSink : IDatagramSender
        {
            private long m_packets;
            /// <summary>
            /// Interlocked keeps the count exact when several sender threads share one sink.
            /// </summary>
            public long Packets => Interlocked.Read(ref m_packets);
            public void Send(byte[] data, int length, SocketAddress destination)
                => Interlocked.Increment(ref m_packets);
        }
    }
}
