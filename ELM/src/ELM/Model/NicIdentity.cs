using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ELM.View;

namespace ELM.Model
{
    /// <summary>
    /// Keys each network adapter by its hardware (MAC) address and assigns it a
    /// small stable number.
    ///
    /// A MAC address is used rather than the IP, because the IP is the one thing
    /// most likely to change - DHCP renewal, a VPN joining the LAN, or a static
    /// reassignment. The MAC survives all of those, so the number stays put.
    ///
    /// The number is purely a label, used to tell adapters apart in the UI.
    /// </summary>
    public static class NicIdentity
    {
        // ------------------------------------------------------------------
        // Palette
        // ------------------------------------------------------------------
        // Colour is redundant with the number; it only helps the eye separate
        // devices at a glance. Six distinct hues. Loopback and unknown adapters
        // get a neutral grey rather than a real colour.
        private static readonly Brush[] s_palette = BuildPalette();

        // Loopback / unknown / pseudo-adapters - deliberately not from the
        // palette, so they never read as a numbered device.
        private static readonly Brush s_unknownBrush = Freeze(Color.FromRgb(0x88, 0x88, 0x88));

        // ------------------------------------------------------------------
        // State
        // ------------------------------------------------------------------
        // Replaced wholesale on every Refresh and never mutated afterwards, so
        // readers can use it lock-free with a single reference copy.
        private static volatile Dictionary<string, Entry> s_byMac =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serialises Refresh calls only; lookups read s_byMac without this lock.
        /// </summary>
        private static readonly object s_lock = new object();
        /// <summary>
        /// Numbers start at 1 because 0 means "never assigned" in IndexFor and TagFor. The counter
        /// only grows, so a number is never reused.
        /// </summary>
        private static int s_nextIndex = 1;

        private sealed class Entry
        {
            public int Index;
            public Brush Brush;
            public string Name;
            /// <summary>False for an adapter that was known once but is gone now.</summary>
            public bool Present;
        }

        private static Brush[] BuildPalette()
        {
            Color[] colors = new Color[]
            {
                Color.FromRgb(0x4F, 0x9D, 0xD6), // slate blue
                Color.FromRgb(0x6F, 0xC2, 0x76), // green
                Color.FromRgb(0xE0, 0xA0, 0x4F), // amber-gold
                Color.FromRgb(0xB6, 0x7C, 0xD6), // violet
                Color.FromRgb(0xD6, 0x6F, 0x8A), // rose
                Color.FromRgb(0x4F, 0xC2, 0xBE), // teal
            };
            List<Brush> brushes = new List<Brush>();
            foreach (Color c in colors)
            {
                SolidColorBrush b = new SolidColorBrush(c);
                b.Freeze();
                brushes.Add(b);
            }
            return brushes.ToArray();
        }

        private static Brush Freeze(Color color)
        {
            SolidColorBrush b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        /// <summary>
        /// Rebuild the MAC -> number table from a fresh adapter scan, keeping
        /// every earlier assignment.
        ///
        /// Indices are allocated in ascending MAC order on first sight within a
        /// call, so the same hardware gets the same numbers on a fresh start.
        /// </summary>
        public static void Refresh(IEnumerable<NetworkAdapter> adapters)
        {
            lock (s_lock)
            {
                Dictionary<string, Entry> next =
                    new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

                // Anything we have ever seen is kept (marked absent) so that a
                // card unplugged for a while does not come back with a new
                // number when it is finally reconnected.
                foreach (KeyValuePair<string, Entry> kv in s_byMac)
                {
                    // Entries are copied rather than changed in place, because readers may still
                    // be using the old table.
                    next[kv.Key] = new Entry
                    {
                        Index = kv.Value.Index,
                        Brush = kv.Value.Brush,
                        Name = kv.Value.Name,
                        Present = false,
                    };
                }

                if (adapters != null)
                {
                    foreach (NetworkAdapter adapter in adapters
                        .Where(a => a != null && !string.IsNullOrEmpty(a.mac))
                        // The loopback pseudo-adapter is stamped with a dotted-quad
                        // instead of a MAC, so it never reaches the table at all.
                        .Where(a => string.IsNullOrEmpty(a.ip) ||
                                    !a.ip.StartsWith("127.", StringComparison.Ordinal))
                        // One entry per MAC: several addresses on one card share it.
                        .GroupBy(a => a.mac, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .OrderBy(a => a.mac, StringComparer.OrdinalIgnoreCase))
                    {
                        string name = string.IsNullOrEmpty(adapter.name)
                            ? adapter.ip
                            : adapter.name + " (" + adapter.ip + ")";

                        Entry existing;
                        // A MAC seen before keeps its number and colour; only its presence and
                        // display name are updated.
                        if (next.TryGetValue(adapter.mac, out existing))
                        {
                            existing.Present = true;
                            existing.Name = name;
                            continue;
                        }

                        // A new MAC takes the next number, and its colour cycles through the
                        // palette. For example, numbers 1 and 7 both get slate blue.
                        int index = s_nextIndex++;
                        next[adapter.mac] = new Entry
                        {
                            Index = index,
                            Brush = s_palette[(index - 1) % s_palette.Length],
                            Name = name,
                            Present = true,
                        };
                    }
                }

                // Publishing the finished table with a single volatile write means readers see
                // either the old table or the new one, never a half-built one.
                s_byMac = next;
            }
        }

        // ------------------------------------------------------------------
        // Lookup
        // ------------------------------------------------------------------

        /// <summary>
        /// The stable number for a MAC, or 0 when it has never been assigned.
        /// </summary>
        public static int IndexFor(string mac)
        {
            // Zero is returned for a null or empty MAC, an unknown MAC, or when Refresh has never
            // run.
            return lookup(mac)?.Index ?? 0;
        }

        public static Brush BrushFor(string mac)
        {
            // Unknown MACs get the grey brush, so they never borrow a palette colour.
            return lookup(mac)?.Brush ?? s_unknownBrush;
        }

        /// <summary>"#1", or "" when there is no number.</summary>
        public static string TagFor(string mac)
        {
            int index = IndexFor(mac);
            return index == 0 ? "" : "#" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Short localised label with the number. Empty when there is
        /// no number.</summary>
        public static string ShortLabel(string mac)
        {
            int index = IndexFor(mac);
            return index == 0 ? "" : string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Localizer.T("NicIdentity.Short", "NIC {0}"), index);
        }

        /// <summary>Human-readable "#1 name (ip)" description.</summary>
        public static string DisplayFor(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                // An empty MAC here means no adapter was chosen, which is why this text differs
                // from the unknown-adapter case.
                return Localizer.T("NicIdentity.UsesDefault", "Using the operating system default route");
            }

            Entry e = lookup(mac);
            if (e == null)
            {
                return Localizer.T("NicIdentity.Unseen", "Unrecognised network adapter");
            }
            if (!e.Present)
            {
                // Kept visible but qualified, so a card that has gone away does
                // not look like a live adapter.
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localizer.T("NicIdentity.Absent", "NIC {0} (disconnected)"), TagFor(mac));
            }
            return TagFor(mac) + " " + e.Name;
        }

        private static Entry lookup(string mac)
        {
            if (string.IsNullOrEmpty(mac))
            {
                return null;
            }
            // The table reference is copied once, so the whole lookup uses a single snapshot even
            // if Refresh swaps the table meanwhile.
            Dictionary<string, Entry> table = s_byMac;
            Entry e;
            // Only the lookup key is trimmed; keys stored by Refresh are not. Matching ignores
            // case, since the table uses OrdinalIgnoreCase.
            return table.TryGetValue(mac.Trim(), out e) ? e : null;
        }
    }
}
