/*
 * Backs the universe output configuration page in WPF: each UniverseOutputConfig model is wrapped
 * in a UniverseConfigViewModel row, and the rows chosen for display (all, or only the in-use ones)
 * are cut into UniversesGroupViewModel pages of NbUniversesPerGroup rows. setAvailableNics turns
 * adapters into NicOption cards that every row and page share. attachBinding ties the cards' ticks
 * and fallback radio to a ServerNetworkBinding in both directions. Bulk commands route universes
 * to cards by MAC (a range, every row, a page, or a capacity-weighted auto-balance) and assign
 * incrementing IPs; each routing change goes through an optional confirmation callback and ends
 * with a rebuild of the per-card load badges. Single-row IP edits are held in static fields shared
 * by all instances and written to the model after a 500 ms deferral.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Media;
using ELM.Model.Benchmark;
using ELM.Model.Output;
using ELM.Model;
using ELM.Model.Threading;
using static ELM.Model.StripFixture;
using ELM.View;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;

namespace ELM.ViewModel.Config
{
    public partial class UniversesConfigViewModel : ObservableObject
    {
        #region Properties

        /// <summary>
        /// Fallback address handed to each row; a row shows it as its computed IP when the model's
        /// computed IP is empty.
        /// </summary>
        string m_defaultIP;

        /// <summary>
        /// Only stores the settings. No rows exist until populateUniverses runs, and pages are
        /// built later by updateGroups, which is reached from the NbUniversesPerGroup setter, a
        /// ShowUsedOnly change or refreshStatus.
        /// </summary>
        public UniversesConfigViewModel(OutputManager.UniverseOutputConfig[] universeOutputConfig, string defaultIP, int universeOffset, int displayOffset, bool displayHexadecimal)
        {
            m_universeOutputConfig = universeOutputConfig;
            m_universeOffset = universeOffset;
            m_defaultIP = defaultIP;
            m_displayOffset = displayOffset;
            m_displayHexadecimal = displayHexadecimal;
        }

        int m_displayOffset;
        bool m_displayHexadecimal;

        /// <summary>
        /// Switching the format also changes displayedUniverseOf, which drops the display offset in
        /// hexadecimal mode, so range commands then match universe numbers without it.
        /// </summary>
        public bool DisplayHexadecimal
        {
            get => m_displayHexadecimal;
            set
            {
                if (m_displayHexadecimal == value) return;
                m_displayHexadecimal = value;

                // Only rows that already exist are updated; rows built afterwards by
                // populateUniverses take the stored flag through their constructor.
                foreach (var universe in UniverseOutputConfig)
                    universe.DisplayHexadecimal = m_displayHexadecimal;
            }
        }

        /// <summary>
        /// Builds one row view model per configured universe output.
        /// </summary>
        public void populateUniverses()
        {
            // The list is replaced rather than cleared, so pages built earlier keep pointing at
            // the previous rows until updateGroups runs again.
            m_universeOutputConfigViewModels = new List<UniverseConfigViewModel>();
            foreach (var outConfig in m_universeOutputConfig)
            {
                var universe = new UniverseConfigViewModel(outConfig, m_defaultIP, m_universeOffset, m_displayOffset, m_displayHexadecimal);
                // Rows receive whatever card list is current. If setAvailableNics has not run yet
                // this is the initial empty list, and the rows get the real one when it does.
                universe.AvailableNics = m_availableNics;
                m_universeOutputConfigViewModels.Add(universe);
            }
            OnPropertyChanged(nameof(UniverseOutputConfig));
        }

        /// <summary>
        /// Rebuilds the selectable network cards from the given adapters (link-local addresses are
        /// skipped) and pushes them to every universe row and group.
        /// </summary>
        public void setAvailableNics(IEnumerable<NetworkAdapter> adapters)
        {
            // Refresh is handed the raw adapter list, null included, before BrushFor and TagFor
            // are asked for each card below.
            NicIdentity.Refresh(adapters);
            List<NicOption> nics = new List<NicOption>();
            if (adapters != null)
            {
                foreach (var adapter in adapters)
                {
                    // Cards are keyed by MAC everywhere (load counting, ticks, fallback,
                    // selection), so an adapter without one cannot be offered.
                    if (adapter == null || string.IsNullOrEmpty(adapter.mac)) continue;
                    if (!string.IsNullOrEmpty(adapter.ip) && adapter.ip.StartsWith("169.254.", StringComparison.Ordinal)) continue;
                    string display = string.IsNullOrEmpty(adapter.name) ? adapter.ip : adapter.name + " (" + adapter.ip + ")";
                    // MaxPps comes from a stored benchmark when there is one, else from the link
                    // speed. A value of 0 means unknown: it makes the card's load badge neutral
                    // and gives the card no weight in auto-balance.
                    nics.Add(new NicOption
                    {
                        Mac = adapter.mac,
                        Ip = adapter.ip ?? "",
                        Display = display,
                        ColorBrush = NicIdentity.BrushFor(adapter.mac),
                        CardLabel = NicIdentity.TagFor(adapter.mac),
                        IpBytes = adapter.ipBytes,
                        MaskBytes = adapter.maskBytes,
                        MaxPps = computeNicMaxPps(adapter.ip),
                        Limitation = NetworkAdapterCapabilities.LimitationFor(adapter),
                    });
                }
            }
            // The same list instance is handed to the rows, the pages and AvailableNicsList, so
            // the card objects and their ticks are shared by all of them.
            m_availableNics = nics;
            // Ticks are synced before the list is announced and the selection is restored, so the
            // card options already carry the binding's enabled and fallback state.
            syncTicksFromBinding();
            foreach (var universe in m_universeOutputConfigViewModels)
                universe.AvailableNics = nics;
            // Pages are rewired too: their assignable list, the load refresh run after a page
            // assignment, and the confirmation routed through confirmRouting.
            foreach (var g in m_groups)
            {
                g.AvailableNics = nics;
                g.AssignableNics = AssignableNics;
                g.AfterAssign = recomputeNicLoads;
                g.ConfirmAssign = confirmPageAssign;
            }
            // These derived properties all read m_availableNics, so they are announced only after
            // the swap.
            OnPropertyChanged(nameof(AvailableNicsList));
            OnPropertyChanged(nameof(AssignableNics));
            OnPropertyChanged(nameof(ShowNicAssignment));
            OnPropertyChanged(nameof(ShowSingleNicNote));
            OnPropertyChanged(nameof(SingleNicNote));

            // Keep the chosen card when it is still present, else fall back to the first one.
            string keepMac = SelectedAssignNic?.Mac;
            // MACs are compared case-insensitively here. If the previously selected card is gone,
            // or nothing was selected, the first card is chosen; with no cards the selection
            // becomes null, which the range command treats as Default.
            NicOption selected = keepMac != null ? nics.Find(n => string.Equals(n.Mac, keepMac, StringComparison.OrdinalIgnoreCase)) : null;
            if (selected == null)
                selected = nics.Count > 0 ? nics[0] : null;
            // Setting the selection can seed IpBaseAddress through OnSelectedAssignNicChanged when
            // the base is still empty.
            SelectedAssignNic = selected;
            // NicLoads is rebuilt from m_availableNics, so it must follow the list swap.
            recomputeNicLoads();
        }

        /// <summary>
        /// A measured rate wins; otherwise the link speed is divided by 4800. For example, a 1
        /// Gbit/s link gives 1,000,000,000 / 4800 ≈ 208,333 packets per second, which
        /// recomputeNicLoads turns into a capacity of 5208 at BADGE_FPS. Returns 0 when neither
        /// source is known.
        /// </summary>
        static double computeNicMaxPps(string ip)
        {
            double measured = NetworkBenchmark.GetMeasuredMaxPps(ip);
            if (measured > 0) return measured;

            long linkSpeedBps = linkSpeedBpsForIp(ip);
            if (linkSpeedBps <= 0) return 0;
            return linkSpeedBps / 4800.0;
        }

        /// <summary>
        /// Link speed in bit/s of the up adapter whose IPv4 equals <paramref name="ip"/>; 0 when
        /// the address is unknown or the adapter isn't up.
        /// </summary>
        static long linkSpeedBpsForIp(string ip)
        {
            // Matches by comparing each address's text with the given IP, only across interfaces
            // that are up. The first match returns its NetworkInterface.Speed, which is in bits
            // per second.
            if (string.IsNullOrEmpty(ip)) return 0;
            try
            {
                // Exceptions from interface enumeration are swallowed and the method reports 0,
                // which callers treat as an unknown capacity.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address != null && ua.Address.ToString() == ip)
                            return nic.Speed;
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        // Frame rate the per-NIC capacity shown in the load sub-label is computed at.
        const int BADGE_FPS = 40;

        // "ok" / "warn" / "over" / "unknown" brushes for the per-NIC load sub-label. Frozen so
        // they can be used from any thread.
        static readonly Brush s_badgeOkBrush = freezeColor(Color.FromRgb(0x6F, 0xC2, 0x76));
        static readonly Brush s_badgeWarnBrush = freezeColor(Color.FromRgb(0xE0, 0xA0, 0x4F));
        static readonly Brush s_badgeOverBrush = freezeColor(Color.FromRgb(0xD6, 0x4F, 0x4F));
        static readonly Brush s_badgeUnknownBrush = freezeColor(Color.FromRgb(0x88, 0x88, 0x88));

        /// <summary>
        /// Recomputes the per-NIC loads from the current output config and republishes
        /// <see cref="NicLoads"/>. A NIC's load is how many universes are routed to it through
        /// their <c>NicName</c>. Colour-only badging: nothing here blocks the assign flow.
        /// </summary>
        void recomputeNicLoads()
        {
            // Keys are the MACs stored in each row's NicName and compare case-sensitively, so a
            // row is counted only when its NicName matches a card's Mac exactly. Rows with no
            // NicName use the default route and are counted under no card.
            Dictionary<string, int> loadByMac = new Dictionary<string, int>();
            foreach (var outConfig in m_universeOutputConfigViewModels)
            {
                string mac = outConfig.Model.NicName;
                if (string.IsNullOrEmpty(mac)) continue;
                loadByMac.TryGetValue(mac, out int n);
                loadByMac[mac] = n + 1;
            }

            // The collection is cleared and refilled in place, so views bound to NicLoads keep the
            // same instance.
            NicLoads.Clear();
            foreach (var nic in m_availableNics)
            {
                loadByMac.TryGetValue(nic.Mac, out int load);
                // Capacity is the number of universes a card can carry at BADGE_FPS, truncated: a
                // MaxPps of 208,333 / 40 gives 5208. A MaxPps of 0 leaves the capacity at 0.
                int capacity = nic.MaxPps > 0 ? (int)(nic.MaxPps / BADGE_FPS) : 0;

                // "unknown" stays neutral.
                Brush statusBrush;
                string statusText;
                // Without a capacity the badge only counts fixtures, in the neutral brush.
                if (capacity <= 0)
                {
                    statusBrush = s_badgeUnknownBrush;
                    statusText = $"{load} fixtures";
                }
                else
                {
                    // Thresholds apply to the load-to-capacity ratio. With a capacity of 5208, a
                    // load of 4000 (0.77) is ok, 4200 (0.81) warns and 5300 (1.02) is over.
                    double ratio = (double)load / capacity;
                    statusBrush = ratio <= 0.8 ? s_badgeOkBrush
                                : ratio <= 1.0 ? s_badgeWarnBrush
                                : s_badgeOverBrush;
                    statusText = $"{load} fixtures | {capacity} at {BADGE_FPS} fps";
                }

                NicLoads.Add(new NicLoad
                {
                    Display = nic.Display,
                    ColorBrush = nic.ColorBrush,
                    StatusBrush = statusBrush,
                    StatusText = statusText,
                });
            }
        }

        /// <summary>
        /// Freezing makes the brush immutable, which WPF requires before a brush can be shared
        /// across threads.
        /// </summary>
        static Brush freezeColor(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<NicOption> AvailableNicsList => m_availableNics;

        // In Multiple mode only the enabled NICs are candidates (unchecked NICs keep their assignments).
        public List<NicOption> AssignableNics => IsMultiNic ? m_availableNics.FindAll(n => n.IsEnabled) : m_availableNics;

        /// <summary>
        /// With zero or one card there is nothing to choose between, so the page shows
        /// SingleNicNote instead of the assignment controls.
        /// </summary>
        public bool ShowNicAssignment => m_availableNics.Count > 1;

        public bool ShowSingleNicNote => !ShowNicAssignment;

        /// <summary>The NIC-mode binding; null until wired.</summary>
        ServerNetworkBinding m_binding;

        /// <summary>Raised on discrete NIC selection changes (ticks, fallback, mode) the pane must persist.</summary>
        public event Action NicSelectionChanged;

        public bool IsMultiNic
        {
            // Without a binding the page always reads as Single mode, and the setter does nothing.
            get => m_binding != null && m_binding.Mode == ServerNetworkBinding.ENicMode.Multiple;
            set
            {
                if (m_binding == null || IsMultiNic == value) return;
                m_binding.Mode = value ? ServerNetworkBinding.ENicMode.Multiple : ServerNetworkBinding.ENicMode.Single;
                // Moving to Multiple with no card ticked: carry the preferred card over.
                if (value && m_binding.EnabledMacs.Count == 0 && !string.IsNullOrEmpty(m_binding.PreferredMAC))
                    m_binding.setEnabledMacs(new[] { m_binding.PreferredMAC });
                // Ticks are re-read from the binding because the mode switch may have just changed
                // its enabled set.
                syncTicksFromBinding();
                OnPropertyChanged(nameof(IsMultiNic));
                OnPropertyChanged(nameof(IsSingleNic));
                OnPropertyChanged(nameof(AdvancedBandHeader));
                OnPropertyChanged(nameof(HasFallbackWarning));
                OnPropertyChanged(nameof(AssignableNics));
                // Pages get the freshly computed list. In Multiple mode AssignableNics builds a
                // new FindAll result on each read, so each page's SetProperty sees a new instance.
                m_groups.ForEach(g => g.AssignableNics = AssignableNics);
                // Raised so the owner can persist the new mode.
                NicSelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// True in Single mode.
        /// </summary>
        public bool IsSingleNic => !IsMultiNic;

        /// <summary>
        /// Header of the page's advanced NIC band, depending on the NIC mode.
        /// </summary>
        public string AdvancedBandHeader => IsMultiNic
            ? Localizer.T("universes.nicModeHeader", "NIC MODE \u2014 multi-nic")
            : Localizer.T("universes.primaryCardsHeader", "PRIMARY CARD");

        /// <summary>
        /// Pushes the binding's enabled-set / preferred into the per-row ticks and fallback radio,
        /// subscribing each row to persist user edits. Safe to call repeatedly (re-subscribes).
        /// </summary>
        void syncTicksFromBinding()
        {
            // Does nothing until attachBinding has provided a binding.
            if (m_binding == null) return;
            // The guard makes onNicOptionChanged ignore the ticks set here, so reading the binding
            // never writes back into it. The finally block clears the guard even if a setter
            // throws.
            m_syncingTicks = true;
            try
            {
                foreach (var nic in m_availableNics)
                {
                    // Both comparisons ignore case, so binding MACs stored in a different case
                    // still tick the right card.
                    nic.IsEnabled = m_binding.EnabledMacs.Contains(nic.Mac, StringComparer.OrdinalIgnoreCase);
                    nic.IsFallback = string.Equals(nic.Mac, m_binding.PreferredMAC, StringComparison.OrdinalIgnoreCase);
                    // Removing the handler before adding it keeps exactly one handler per card,
                    // however often this runs over the same card objects.
                    nic.PropertyChanged -= onNicOptionChanged;
                    nic.PropertyChanged += onNicOptionChanged;
                }
            }
            finally
            {
                m_syncingTicks = false;
            }
            // The warning depends on the new ticks, so it is raised after the loop.
            OnPropertyChanged(nameof(HasFallbackWarning));
            OnPropertyChanged(nameof(FallbackWarning));
        }

        bool m_syncingTicks;

        void onNicOptionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Edits made by the sync code itself, or made before a binding exists, are not written
            // back.
            if (m_syncingTicks || m_binding == null) return;
            if (!(sender is NicOption nic)) return;
            // The fallback behaves as a radio button. Ticking one card's fallback clears the
            // fallback on every other card under the guard, so those clears do not re-enter this
            // handler. The binding's preferred card then becomes this card's MAC and IP. Clearing
            // a fallback does not call setPreferred.
            if (e.PropertyName == nameof(NicOption.IsFallback) && nic.IsFallback)
            {
                m_syncingTicks = true;
                try
                {
                    foreach (var n in m_availableNics)
                        if (!ReferenceEquals(n, nic)) n.IsFallback = false;
                }
                finally
                {
                    m_syncingTicks = false;
                }
                m_binding.setPreferred(nic.Mac, nic.Ip);
            }
            // Any tick or fallback change rewrites the whole enabled set from the cards, in list
            // order. It then refreshes the warning, the assignable lists of the page and its
            // groups, and the load badges, and notifies the owner so the change can be persisted.
            if (e.PropertyName == nameof(NicOption.IsEnabled) || e.PropertyName == nameof(NicOption.IsFallback))
            {
                var enabled = new List<string>();
                foreach (var n in m_availableNics)
                    if (n.IsEnabled) enabled.Add(n.Mac);
                m_binding.setEnabledMacs(enabled);
                OnPropertyChanged(nameof(FallbackWarning));
                OnPropertyChanged(nameof(HasFallbackWarning));
                OnPropertyChanged(nameof(AssignableNics));
                foreach (var g in m_groups)
                    g.AssignableNics = AssignableNics;
                recomputeNicLoads();
                NicSelectionChanged?.Invoke();
            }
        }

        /// <summary>True when Multiple mode needs operator attention: no card is ticked or the
        /// fallback points at an unticked card.</summary>
        public bool HasFallbackWarning => IsMultiNic && !string.IsNullOrEmpty(FallbackWarning);

        public string FallbackWarning
        {
            get
            {
                // Warnings only apply in Multiple mode.
                if (m_binding == null || !IsMultiNic) return "";
                bool anyTicked = false, fallbackTicked = false;
                // Only ticked cards are checked, so a fallback set on an unticked card counts as
                // not ticked. For example, with card A ticked and card B set as fallback but
                // unticked, the second message is returned; with nothing ticked, the first.
                foreach (var n in m_availableNics)
                {
                    if (!n.IsEnabled) continue;
                    anyTicked = true;
                    if (n.IsFallback) fallbackTicked = true;
                }
                if (!anyTicked) return Localizer.T("universes.fallbackNoCards",
                    "No card is ticked, so even no-LE universes won't leave the network stack. Tick at least one card.");
                if (!fallbackTicked) return Localizer.T("universes.fallbackNotTicked",
                    "Fallback isn't ticked, so software you're running may pick a card you did not intend. Tick the fallback.");
                return "";
            }
        }

        /// <summary>Note shown instead of the NIC assignment when there is at most one card.
        /// </summary>
        public string SingleNicNote
        {
            get
            {
                // Exactly one card gives a note naming it. Any other count gives the no-card note,
                // which is shown only when there are no cards, because ShowSingleNicNote is false
                // above one.
                var onlyNic = m_availableNics.Count == 1 ? m_availableNics[0].Display : null;
                return onlyNic != null
                    ? string.Format(CultureInfo.CurrentCulture, Localizer.T("nics.ignoredSwitchFmt", "NIC MODE: {0}. To use multiple NICs switch to Multiple."), onlyNic)
                    : Localizer.T("nics.noNics", "No configured NICs found. KiNet will use 127.0.0.1 as output address.");
            }
        }

        /// <summary>Wires the NIC-mode binding and syncs the per-card ticks from it.</summary>
        public void attachBinding(ServerNetworkBinding binding)
        {
            // Syncing right after the assignment makes the cards reflect the stored ticks and
            // fallback before any property change is raised. NicSelectionChanged is not raised, so
            // attaching is not treated as an edit to persist.
            m_binding = binding;
            syncTicksFromBinding();
            OnPropertyChanged(nameof(IsMultiNic));
            OnPropertyChanged(nameof(IsSingleNic));
            OnPropertyChanged(nameof(AdvancedBandHeader));
            OnPropertyChanged(nameof(AssignableNics));
            m_groups.ForEach(g => g.AssignableNics = AssignableNics);
        }

        int displayedUniverseOf(UniverseConfigViewModel a)
        {
            // Gives the number the user sees for a row, so range entries match the grid. Universe
            // 5 with offset 1 and display offset 1 is 7 in decimal mode and 6 in hexadecimal mode,
            // where the display offset is not added.
            return a.Universe + m_universeOffset + (m_displayHexadecimal ? 0 : m_displayOffset);
        }

        public void assignRangeNic(int startUniverse, int endUniverse, string mac)
        {
            // Bounds may be entered in either order: 10 to 3 covers 3 through 10 inclusive,
            // matched against displayed numbers. Rows outside the range are left as they are.
            int lo = Math.Min(startUniverse, endUniverse), hi = Math.Max(startUniverse, endUniverse);
            foreach (var c in m_universeOutputConfigViewModels)
            {
                int u = displayedUniverseOf(c);
                if (u >= lo && u <= hi) c.NicName = mac; // null/empty mac = Default
            }
            recomputeNicLoads();
        }

        public void assignAllNic(string mac)
        {
            // A null or empty MAC sets every row back to the default route through the NicName
            // setter.
            foreach (var c in m_universeOutputConfigViewModels)
                c.NicName = mac;
            recomputeNicLoads();
        }

        /// <summary>
        /// The contiguous universe blocks <see cref="autoBalanceNic"/> would apply, over all configured
        /// universes (not just the shown ones). Each block carries how many of its slots are in use,
        /// for the preview. Pure read: no side effects.
        /// </summary>
        IReadOnlyList<BalanceBlock> computeAutoBalanceSplit(IList<string> macs)
        {
            // Blocks index into the row list, not universe numbers, and come back in the order of
            // the macs. With no cards or no rows the list is empty.
            List<BalanceBlock> blocks = new List<BalanceBlock>();
            int total = m_universeOutputConfigViewModels.Count;
            if (macs == null || macs.Count == 0 || total == 0) return blocks;

            // Capacity-weighted split sends a faster card a proportionally wider slice; when no
            // card has a capacity, all count equally.
            List<double> weight = new List<double>(macs.Count);
            foreach (var mac in macs)
            {
                // A MAC that matches no card, or a card with an unknown MaxPps, weighs 0 and gets
                // no share. The exception is when every card weighs 0: all of them are then
                // counted as 1.
                var n = m_availableNics.Find(x => string.Equals(x.Mac, mac, StringComparison.OrdinalIgnoreCase));
                weight.Add(n != null && n.MaxPps > 0 ? n.MaxPps : 0);
            }
            double totalWeight = 0;
            foreach (var w in weight) totalWeight += w;
            if (totalWeight <= 0)
            {
                weight.Clear();
                for (int i = 0; i < macs.Count; i++) weight.Add(1);
                totalWeight = macs.Count;
            }

            // When some rows are in use, only those count toward each share; otherwise every row
            // counts.
            int usedTotal = 0;
            foreach (var vm in m_universeOutputConfigViewModels) if (vm.IsUsed) usedTotal++;
            bool hasUsed = usedTotal > 0;
            double nSlots = hasUsed ? usedTotal : total;

            // cur walks the rows once, so blocks are contiguous and never overlap. acc carries the
            // in-use count actually handed out so far, and each threshold adds the next card's
            // share to it.
            int cur = 0; double acc = 0;
            for (int k = 0; k < macs.Count; k++)
            {
                int start = cur;
                int end;
                // The last card takes all remaining rows whatever its weight, so every row ends up
                // in some block.
                if (k == macs.Count - 1)
                {
                    cur = total;
                }
                else
                {
                    double threshold = acc + nSlots * (weight[k] / totalWeight);
                    double run = acc;
                    // Worked example: rows used T,F,T,T,F,T, with card A at weight 2 and card B at
                    // weight 1, gives 4 slots. A's threshold is 4 × 2/3 ≈ 2.67. Counting rows 0 to
                    // 3 reaches 3 in use, and then the unused row 4 is skipped. A therefore gets
                    // rows 0 to 4 with 3 in use, and B gets row 5 with 1 in use.
                    while (cur < total && run < threshold)
                    {
                        run += (!hasUsed || m_universeOutputConfigViewModels[cur].IsUsed) ? 1 : 0;
                        cur++;
                    }
                    if (hasUsed)
                        while (cur < total && !m_universeOutputConfigViewModels[cur].IsUsed) cur++;
                    acc = run;
                }
                end = cur - 1;

                // A card gets an empty block, marked by LastIndex one below FirstIndex, in two
                // cases: its threshold is reached before it takes any row (as with weight 0), or
                // no rows are left for it.
                if (end < start) { blocks.Add(new BalanceBlock(macs[k], start, start - 1, 0)); continue; }

                // In-use slots this card will receive, for the preview.
                int used = 0;
                for (int i = start; i <= end; i++) if (m_universeOutputConfigViewModels[i].IsUsed) used++;
                blocks.Add(new BalanceBlock(macs[k], start, end, used));
            }
            return blocks;
        }

        /// <summary>
        /// Applies the split the preview showed, computing it again from the same state.
        /// </summary>
        public void autoBalanceNic(IList<string> macs)
        {
            var split = computeAutoBalanceSplit(macs);
            if (split.Count == 0) return;

            // In-use slots are balanced; unused placeholders take no NIC. Fall back to a strict
            // spread when nothing is in use.
            int total = m_universeOutputConfigViewModels.Count;
            var isUsed = new bool[total];
            bool anyUsed = false;
            // When some rows are in use, unused rows inside a block keep their current NicName;
            // when none are, every row gets its block's card.
            for (int j = 0; j < total; j++) { isUsed[j] = m_universeOutputConfigViewModels[j].IsUsed; anyUsed |= isUsed[j]; }

            foreach (var b in split)
                for (int i = b.FirstIndex; i <= b.LastIndex; i++)
                    if (!anyUsed || isUsed[i]) m_universeOutputConfigViewModels[i].NicName = b.Mac;

            recomputeNicLoads();
        }

        /// <summary>
        /// Asks the view to confirm a bulk NIC assignment with a title and message. Wired by the
        /// view; while unset, assignments proceed.
        /// </summary>
        public Func<string, string, Task<bool>> ConfirmAssign { get; set; }

        /// <summary>
        /// Awaits the confirmation for a bulk NIC routing change, so an accidental click can be
        /// cancelled before it rewrites the universe -> NIC routing. Defaults to proceeding until
        /// the view is wired.
        /// </summary>
        async Task<bool> confirmRouting(string title, string message)
        {
            // Without a view callback the change goes ahead, so code paths that run before the
            // view is wired are not blocked.
            return ConfirmAssign != null ? await ConfirmAssign(title, message) : true;
        }

        string displayNameForMac(string mac)
        {
            // Null or empty means the default route. Matching here is case-sensitive, and a MAC
            // that matches no card reads as Unknown.
            if (string.IsNullOrEmpty(mac)) return "Default";
            foreach (var n in m_availableNics)
                if (n.Mac == mac) return n.Display;
            return "Unknown";
        }

        string shownUniverseAt(int index)
        {
            // Out-of-range indexes fall back to the index as text instead of throwing.
            if (index < 0 || index >= m_universeOutputConfigViewModels.Count) return index.ToString(CultureInfo.CurrentCulture);
            return m_universeOutputConfigViewModels[index].UniverseStr;
        }

        string buildAutoBalancePreview(IList<string> assigned)
        {
            var split = computeAutoBalanceSplit(assigned);
            var sb = new StringBuilder();

            // The preview wording follows the same rule as the split: in-use rows are counted when
            // there are any, else all rows.
            int lit = 0;
            foreach (var b in split) lit += b.UsedCount;
            if (lit > 0)
                sb.Append($"Re-balance across {lit} in-use universes ({assigned.Count} cards):");
            else
                sb.Append($"Spread over all {m_universeOutputConfigViewModels.Count} universes ({assigned.Count} cards):");

            foreach (var b in split)
            {
                // Empty blocks are listed as having no universes, so every card in the split still
                // appears.
                if (b.LastIndex < b.FirstIndex) { sb.Append($"\n  {displayNameForMac(b.Mac)}   : (no universes)"); continue; }
                string litNote = lit > 0 ? $", {b.UsedCount} in use" : "";
                // Each line shows the UniverseStr of the block's first and last rows, so offsets
                // and hexadecimal mode appear as they do in the grid.
                sb.Append($"\n  {displayNameForMac(b.Mac)}   : {shownUniverseAt(b.FirstIndex)} - {shownUniverseAt(b.LastIndex)}{litNote}");
            }
            sb.Append("\nContinue?");
            return sb.ToString();
        }

        /// <summary>One card's contiguous slice under an auto-balance run.</summary>
        readonly struct BalanceBlock
        {
            /// <summary>
            /// Indexes point into the row list; a LastIndex below FirstIndex marks a card that
            /// receives no rows.
            /// </summary>
            public BalanceBlock(string mac, int a, int b, int c) { Mac = mac; FirstIndex = a; LastIndex = b; UsedCount = c; }
            public string Mac { get; }
            public int FirstIndex { get; }
            public int LastIndex { get; }
            public int UsedCount { get; }
        }

        #region Range Commands

        /// <summary>
        /// The "from" universe of the range being assigned.
        /// </summary>
        [ObservableProperty] private int _rangeStartUniverse;

        /// <summary>
        /// The "to" universe of the range being assigned.
        /// </summary>
        [ObservableProperty] private int _rangeEndUniverse;

        /// <summary>
        /// The chosen card for the whole-range assign. Null = Default.
        /// </summary>
        [ObservableProperty] private NicOption? _selectedAssignNic;

        /// <summary>
        /// Appended to the range confirmation so the user sees the reachability requirement before
        /// the routing changes.
        /// </summary>
        const string c_reachabilityNote = "Each fixture must be reachable from the network card its universe is assigned to. Universes sent out a card that can't reach the fixture will silently fail to arrive.";

        /// <summary>
        /// Seeds the IP base address from the chosen card's IPv4 address when none is set yet.
        /// </summary>
        partial void OnSelectedAssignNicChanged(NicOption? value)
        {
            // Only a four-byte IPv4 address is used, and only while the base is empty, so a base
            // the user typed is never overwritten. Bytes 10,0,0,5 seed 10.0.0.5.
            if (value?.IpBytes != null && value.IpBytes.Length == 4 && string.IsNullOrEmpty(IpBaseAddress))
                IpBaseAddress = new IPAddress(value.IpBytes).ToString();
        }

        /// <summary>
        /// Applies the selected NIC to every universe from the range start to the range end.
        /// </summary>
        [RelayCommand]
        private async Task ApplyRange()
        {
            // A null selection means Default, which clears the routing of the range.
            string mac = SelectedAssignNic?.Mac;
            // Bounds are sorted here only for the message; assignRangeNic sorts the raw values
            // itself.
            int from = Math.Min(RangeStartUniverse, RangeEndUniverse);
            int to = Math.Max(RangeStartUniverse, RangeEndUniverse);
            string message = $"Assign universes {from} to {to} on {displayNameForMac(mac)}?\n\n{c_reachabilityNote}";
            if (!await confirmRouting("Assign universe routing", message)) return;
            assignRangeNic(RangeStartUniverse, RangeEndUniverse, mac);
        }

        /// <summary>
        /// Distributes the universes across the assignable cards in contiguous blocks.
        /// </summary>
        [RelayCommand]
        private async Task AutoBalance()
        {
            // In Multiple mode only ticked cards take part; in Single mode, or without a binding,
            // every card does. Nothing happens when there are no cards or no rows.
            var assigned = AssignableNics.Select(n => n.Mac).ToList();
            if (assigned.Count == 0 || m_universeOutputConfigViewModels.Count == 0) return;

            // Show the proposed split for confirmation before committing.
            if (!await confirmRouting("Auto-balance universe routing", buildAutoBalancePreview(assigned))) return;

            autoBalanceNic(assigned);
        }

        #endregion

        #region IP Range Commands

        /// <summary>
        /// The base IP address, like "10.0.0.1" or "240.220.128.1"
        /// </summary>
        [ObservableProperty] private string _ipBaseAddress = "";

        /// <summary>
        /// IpRangeStart, the start of the universe range that is being assigned
        /// </summary>
        [ObservableProperty] private int _ipRangeStart;

        /// <summary>
        /// IpRangeEnd, the end of the universe range that is being assigned
        /// </summary>
        [ObservableProperty] private int _ipRangeEnd;

        /// <summary>
        /// How many following universes should carry the same IP
        /// </summary>
        [ObservableProperty] private int _ipIncrementEveryN = 1;

        /// <summary>
        /// Shows only the universes that are in use; toggling regroups the page.
        /// </summary>
        [ObservableProperty] private bool _showUsedOnly = true;

        /// <summary>
        /// Regroups immediately so the page follows the filter.
        /// </summary>
        partial void OnShowUsedOnlyChanged(bool value) => updateGroups();

        /// <summary>
        /// Starting IP that are being incremented to assign in a range of universes
        /// </summary>
        [RelayCommand]
        private void ApplyIpRange()
        {
            // An unparsable base address makes the command do nothing.
            if (!IPAddress.TryParse(IpBaseAddress, out IPAddress baseAddress)) return;

            uint baseIP = ipToUInt(baseAddress);
            // A step below 1 is raised to 1, which also keeps the division below from dividing by
            // zero.
            int step = Math.Max(1, IpIncrementEveryN);
            int from = Math.Min(IpRangeStart, IpRangeEnd);
            int to = Math.Max(IpRangeStart, IpRangeEnd);

            int i = 0;
            foreach (var c in m_universeOutputConfigViewModels)
            {
                int u = displayedUniverseOf(c);
                if (u >= from && u <= to)
                {
                    // setRawIP writes straight to the model, so a bulk assign does not pass
                    // through the single pending deferred edit.
                    c.setRawIP(uIntToIp(baseIP + (uint)(i / step)));
                    i++;
                }
            }

            // The universe right after the range, when it follows its predecessor, gets its
            // server's default output IP.
            int after = to + 1;
            // Only the first row displayed as to + 1 is checked. If it does not follow its
            // predecessor, the loop stops and that row is left alone.
            foreach (var c in m_universeOutputConfigViewModels)
            {
                if (displayedUniverseOf(c) != after) continue;
                if (!c.Model.SameAsPrecendent)
                    break;
                string routeIp = c.Model.Server?.DefaultOutputIP;
                // A row without a server, or whose server has no default output IP, gets 0.0.0.0.
                if (string.IsNullOrEmpty(routeIp)) routeIp = "0.0.0.0";
                c.setRawIP(routeIp);
                break;
            }
        }

        static uint ipToUInt(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// Inverse of ipToUInt: each shift moves one byte into the low eight bits, and the byte
        /// cast keeps only those bits.
        /// </summary>
        static string uIntToIp(uint v) =>
            new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }).ToString();

        #endregion

        /// <summary>
        /// Group colours are refreshed first. The pages are then rebuilt only when the displayed
        /// rows differ from those they were built from, for example when a row becomes used while
        /// ShowUsedOnly is on.
        /// </summary>
        public void refreshStatus()
        {
            foreach (var item in m_groups)
                item.refreshStatus();
            // Regroup when the set of displayed universes changed, so the page follows
            // ShowUsedOnly without a manual reload.
            var displayed = computeDisplayedUniverses();
            if (!sameUniverseSequence(displayed, m_displayedUniverses)) updateGroups();
        }

        /// <summary>
        /// Shows all when "used only" is off or no universe is used, else only the used ones, so the
        /// view never lands on an empty grid.
        /// </summary>
        List<UniverseConfigViewModel> computeDisplayedUniverses()
        {
            bool any = false;
            foreach (var outConfig in m_universeOutputConfigViewModels)
                if (outConfig.IsUsed) { any = true; break; }
            // Example: with ShowUsedOnly on and no row used, the filter is dropped and every row
            // is shown.
            bool usedOnlyIsActive = ShowUsedOnly && any;

            var displayed = new List<UniverseConfigViewModel>(m_universeOutputConfigViewModels.Count);
            foreach (var outConfig in m_universeOutputConfigViewModels)
                if (!usedOnlyIsActive || outConfig.IsUsed) displayed.Add(outConfig);
            return displayed;
        }

        /// <summary>
        /// Compares by reference and order, so rebuilt rows with the same content still count as
        /// different. A null list never matches.
        /// </summary>
        static bool sameUniverseSequence(List<UniverseConfigViewModel> a, List<UniverseConfigViewModel> b)
        {
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }

        private OutputManager.UniverseOutputConfig[] m_universeOutputConfig;
        List<NicOption> m_availableNics = new List<NicOption>();
        /// <summary>The load of each configured NIC (colour-only badging). Rebuilt
        /// whenever the output config or the NIC list changes.</summary>
        public ObservableCollection<NicLoad> NicLoads { get; } = new ObservableCollection<NicLoad>();
        List<UniverseConfigViewModel> m_universeOutputConfigViewModels = new List<UniverseConfigViewModel>();
        /// <summary>
        /// The rows the current pages were built from; refreshStatus compares against them to
        /// decide whether to regroup.
        /// </summary>
        List<UniverseConfigViewModel> m_displayedUniverses = new List<UniverseConfigViewModel>();

        #region destination groups

        /// <summary>
        /// Rows per page; the default of 96 is among NbUniversesPerGroupChoices.
        /// </summary>
        int m_nbUniversesPerGroup = 96;

        List<UniversesGroupViewModel> m_groups = new List<UniversesGroupViewModel>();

        public List<UniverseConfigViewModel> UniverseOutputConfig => m_universeOutputConfigViewModels;
        /// <summary>
        /// A new array is returned on each read.
        /// </summary>
        public int[] NbUniversesPerGroupChoices => new int[] { 16, 32, 48, 64, 96, 128, 256, 512 };
        public int NbUniversesPerGroup
        {
            get => m_nbUniversesPerGroup;
            set
            {
                // The same value still regroups while there are no pages, so the first assignment
                // of the current size builds them.
                if (m_nbUniversesPerGroup == value && m_groups.Count > 0)
                    return;
                m_nbUniversesPerGroup = value;
                updateGroups();
                OnPropertyChanged(nameof(NbUniversesPerGroup));
            }
        }

        void updateGroups()
        {
            // Old pages detach their row handler before being dropped.
            foreach (var item in m_groups)
                item.Cleanup();
            List<UniversesGroupViewModel> newGroups = new List<UniversesGroupViewModel>();
            List<UniverseConfigViewModel> currentUniverses = new List<UniverseConfigViewModel>();
            var displayed = computeDisplayedUniverses();
            m_displayedUniverses = displayed;
            // Rows are cut into consecutive chunks: 200 displayed rows at 96 per page give pages
            // of 96, 96 and 8, named Group 1 to Group 3. No page is ever empty, which the page's
            // Universes setter requires.
            foreach (var c in displayed)
            {
                currentUniverses.Add(c);
                if (currentUniverses.Count >= m_nbUniversesPerGroup)
                {
                    newGroups.Add(new UniversesGroupViewModel(currentUniverses) { GroupName = string.Format(CultureInfo.CurrentCulture, "Group {0}", newGroups.Count + 1) });
                    currentUniverses = new List<UniverseConfigViewModel>();
                }
            }
            if (currentUniverses.Count > 0)
                newGroups.Add(new UniversesGroupViewModel(currentUniverses) { GroupName = string.Format(CultureInfo.CurrentCulture, "Group {0}", newGroups.Count + 1) });
            foreach (var g in newGroups)
            {
                g.AvailableNics = m_availableNics;
                g.AssignableNics = AssignableNics;
                g.AfterAssign = recomputeNicLoads;
                g.ConfirmAssign = confirmPageAssign;
            }
            // The selected page index is kept where possible and clamped: index 5 with three new
            // pages becomes 2, and no pages gives -1.
            int selIndex = SelectedGroupIndex;
            Groups = newGroups;
            SelectedGroupIndex = newGroups.Count == 0 ? -1 : Math.Max(0, Math.Min(selIndex, newGroups.Count - 1));
        }

        /// <summary>
        /// Lets pages use the same confirmation, including the default of proceeding while
        /// ConfirmAssign is unset.
        /// </summary>
        Task<bool> confirmPageAssign(string title, string message) => confirmRouting(title, message);

        public int SelectedGroupIndex
        {
            get => m_selectedGroupIndex;
            set
            {
                if (m_selectedGroupIndex == value)
                    return;
                m_selectedGroupIndex = value;
                OnPropertyChanged(nameof(SelectedGroupIndex));
            }
        }
        int m_selectedGroupIndex;

        public List<UniversesGroupViewModel> Groups
        {
            get => m_groups;
            private set
            {
                m_groups = value;
                OnPropertyChanged(nameof(Groups));
            }
        }

        #endregion

        /// <summary>
        /// Each row gets the new offset before it is stored. displayedUniverseOf reads the stored
        /// value, so range commands use it from then on. Pages are not rebuilt.
        /// </summary>
        public int UniverseOffset
        {
            get => m_universeOffset;
            set
            {
                if (m_universeOffset == value) return;
                foreach (var item in m_universeOutputConfigViewModels)
                    item.UniverseOffset = value;
                m_universeOffset = value;
            }
        }
        int m_universeOffset;

        #region Model interaction

        /// <summary>
        /// We want to defer the updates to the model because they will be really slow otherwise
        /// (e.g. the loading of the unicast server will take 10 seconds if changes are update directly)
        /// The use of a lot of local variables is to get around the solution where every update
        /// would just create a new instance of the DeferredAction class
        /// </summary>
        static void deferIPUpdate(OutputManager.UniverseOutputConfig model, UniverseConfigViewModel viewModel, string newValue)
        {
            // Only one IP edit is pending across all instances. When an edit for another model
            // arrives, the pending value is written immediately so it is not lost.
            // IsUpdatingIPDeferred is raised around that write so the row's IPChanged handler
            // skips the ComputedIP notification, and lowering the flag clears the row's shown
            // pending value.
            if (UniversesConfigViewModel.m_updateIPDeferredModel != null && UniversesConfigViewModel.m_updateIPDeferredModel != model)
            {
                UniversesConfigViewModel.m_updateIPDeferredViewModel!.IsUpdatingIPDeferred = true;
                UniversesConfigViewModel.m_updateIPDeferredModel.IP = UniversesConfigViewModel.m_updateIPDeferredNewValue;
                UniversesConfigViewModel.m_updateIPDeferredViewModel.IsUpdatingIPDeferred = false;
            }
            // Further edits to the same model just replace the pending value before the shared
            // action is deferred by 500 ms.
            UniversesConfigViewModel.m_updateIPDeferredModel = model;
            UniversesConfigViewModel.m_updateIPDeferredNewValue = newValue;
            UniversesConfigViewModel.m_updateIPDeferredViewModel = viewModel;
            UniversesConfigViewModel.m_updateIPDeferred.Defer(TimeSpan.FromMilliseconds(500));
        }
        static OutputManager.UniverseOutputConfig? m_updateIPDeferredModel;
        static string? m_updateIPDeferredNewValue;
        static UniverseConfigViewModel? m_updateIPDeferredViewModel;
        /// <summary>
        /// Runs once the delay passes. It writes the pending IP and clears the pending model, so
        /// the next edit does not write it again. It then lowers the row's flag, which drops the
        /// row's shown pending value.
        /// </summary>
        static DeferredAction m_updateIPDeferred = DeferredAction.Create(() =>
        {
            m_updateIPDeferredViewModel!.IsUpdatingIPDeferred = true;
            m_updateIPDeferredModel!.IP = UniversesConfigViewModel.m_updateIPDeferredNewValue!;
            m_updateIPDeferredModel = null;
            m_updateIPDeferredViewModel!.IsUpdatingIPDeferred = false;
        });

        #endregion

        public partial class UniversesGroupViewModel : ObservableObject
        {
            /// <summary>
            /// Pages are built from a non-empty chunk; the Universes setter subscribes to the
            /// chunk's last row.
            /// </summary>
            public UniversesGroupViewModel(List<UniverseConfigViewModel> universes)
            {
                Universes = universes;
            }

            public string GroupName { get; set; } = "";
            string m_title = "";
            public List<NicOption> AvailableNics { get; set; } = new List<NicOption>();
            /// <summary>
            /// Raises its change, as the page replaces the list whenever the NIC mode or ticks change.
            /// </summary>
            public List<NicOption> AssignableNics
            {
                get => m_assignableNics;
                set => SetProperty(ref m_assignableNics, value);
            }
            List<NicOption> m_assignableNics = new List<NicOption>();
            /// <summary>
            /// Last computed colour state; refreshStatus raises BackgroundBrush only when this
            /// changes.
            /// </summary>
            UniverseConfigViewModel.EState m_state;
            /// <summary>
            /// Set by the owning page view model: AfterAssign refreshes the load badges, and
            /// ConfirmAssign asks the view to confirm.
            /// </summary>
            public Action? AfterAssign;
            public Func<string, string, Task<bool>>? ConfirmAssign;

            [RelayCommand]
            private async Task AssignNic(NicOption? nic)
            {
                // Without a confirmation callback the assignment goes ahead.
                if (ConfirmAssign != null)
                {
                    string chosen = nic == null ? "Default (multi-NIC auto-balance)" : nic.Display;
                    string message = $"Assign {Title} to {chosen}?";
                    if (!await ConfirmAssign("Assign universe routing", message)) return;
                }
                // A null card clears each row's NicName, sending the row through the default
                // route.
                foreach (var u in m_universes) u.NicName = nic?.Mac; // null = Default
                AfterAssign?.Invoke();
            }

            /// <summary>
            /// Removes the one handler the Universes setter added, on the page's last row.
            /// </summary>
            public void Cleanup()
            {
                if (m_universes != null)
                {
                    if (m_universes.Count > 0)
                        m_universes.Last().PropertyChanged -= UniversesGroupViewModel_PropertyChanged;
                }
            }
            public void refreshStatus()
            {
                var state = computeStatus();
                if (m_state != state)
                {
                    m_state = state;
                    OnPropertyChanged(nameof(BackgroundBrush));
                }
            }
            /// <summary>
            /// Priority is error, then warning, then active, then inactive, and the first error
            /// ends the scan. Example: one warning row among active rows makes the whole page a
            /// warning.
            /// </summary>
            UniverseConfigViewModel.EState computeStatus()
            {
                var anyActive = false;
                var anyWarning = false;
                foreach (var universe in Universes)
                {
                    switch (universe.State)
                    {
                        case UniverseConfigViewModel.EState.error:
                            return UniverseConfigViewModel.EState.error;
                        case UniverseConfigViewModel.EState.warning:
                            anyWarning = true;
                            break;
                        case UniverseConfigViewModel.EState.active:
                            anyActive = true;
                            break;
                    }
                }
                if (anyWarning)
                    return UniverseConfigViewModel.EState.warning;

                if (anyActive)
                    return UniverseConfigViewModel.EState.active;
                else
                    return UniverseConfigViewModel.EState.inactive;
            }
            /// <summary>
            /// The inactive state has no brush of its own, so the shared gray is used.
            /// </summary>
            public Brush BackgroundBrush => UniverseConfigViewModel.brushForState(m_state) ?? m_inactiveGrayBrush!;
            public string Title
            {
                get
                {
                    // Title is the displayed numbers of the first and last rows, for example 1 -
                    // 96.
                    if (Universes.Count == 0)
                        return "";
                    return String.Format(CultureInfo.CurrentCulture, "{0} - {1}", Universes.First().UniverseStr, Universes.Last().UniverseStr);
                }
                set
                {
                    if (m_title == value)
                        return;
                    m_title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
            public List<UniverseConfigViewModel> Universes
            {
                get => m_universes;
                private set
                {
                    m_universes = value;
                    // Needs at least one row, because Last throws on an empty list; updateGroups
                    // only builds non-empty pages.
                    m_universes.Last().PropertyChanged += UniversesGroupViewModel_PropertyChanged;
                    OnPropertyChanged(nameof(Universes));
                }
            }
            private void UniversesGroupViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // An IP change on the last row raises Title.
                if (e.PropertyName == nameof(UniverseConfigViewModel.IP))
                    OnPropertyChanged(nameof(Title));
            }

            List<UniverseConfigViewModel> m_universes = new List<UniverseConfigViewModel>();
        }

        #endregion

        #region universe
        public class UniverseConfigViewModel : ObservableObject
        {
            /// <summary>
            /// True while the universe's row has focus; the computed IP is hidden then.
            /// </summary>
            bool m_hasFocus;

            /// <summary>
            /// Hides the computed IP while the row is focused and shows it again afterwards.
            /// </summary>
            public void setHasFocus(bool hasFocus)
            {
                m_hasFocus = hasFocus;
                OnPropertyChanged(nameof(ShowComputedIP));
            }

            public UniverseConfigViewModel(OutputManager.UniverseOutputConfig model, string defaultIP, int universeOffset, int displayOffset, bool displayHexadecimal)
            {
                m_model = model;
                m_defaultIP = defaultIP;
                m_universeOffset = universeOffset;
                m_displayOffset = displayOffset;
                m_displayHexadecimal = displayHexadecimal;

                // Subscribed for the row's lifetime, so the row refreshes its bound properties
                // whenever the model, its status or its licence-cap flag changes.
                m_model.IPChanged += m_model_IPChanged;
                model.ComputedIPChanged += model_ComputedIPChanged;
                model.PortChanged += model_PortChanged;
                model.Status.OnEvent += Status_OnEvent;
                model.Status.OnEventCleared += Status_OnEventCleared;
                model.OverLicenceCapChanged += model_OverLicenceCapChanged;
            }

            void model_OverLicenceCapChanged(OutputManager.UniverseOutputConfig config)
            {
                // The notification is raised through UiDispatch rather than directly inside the
                // model's event.
                UiDispatch.CheckBeginInvokeOnUI(() => OnPropertyChanged(nameof(BackgroundBrush)));
            }

            public OutputManager.UniverseOutputConfig Model => m_model;

            /// <summary>
            /// &amp;&amp; binds tighter than ||. The computed IP is shown when the row follows its
            /// predecessor, or when it is a KiNet v1/v2 universe with no IP of its own. In both
            /// cases it is shown only while the row is unfocused.
            /// </summary>
            public bool ShowComputedIP => (m_model.SameAsPrecendent || (m_model.UniverseType == EDMXUniverseType.KiNetV2 || m_model.UniverseType == EDMXUniverseType.KiNetV1) && IP == "") && !m_hasFocus;

            void model_PortChanged(OutputManager.UniverseOutputConfig config)
            {
                OnPropertyChanged(nameof(Port));
            }

            void Status_OnEventCleared(SubsystemStatus.Event e)
            {
                // State is recomputed before the brush is raised, because BackgroundBrush reads
                // it.
                updateState();
                OnPropertyChanged(nameof(BackgroundBrush));
            }

            void Status_OnEvent(SubsystemStatus.Event e)
            {
                updateState();
                OnPropertyChanged(nameof(BackgroundBrush));
            }

            public int Universe => m_model.Universe;

            bool m_displayHexadecimal;

            public bool DisplayHexadecimal
            {
                get => m_displayHexadecimal;
                set
                {
                    if (m_displayHexadecimal == value) return;
                    m_displayHexadecimal = value;
                    OnPropertyChanged(nameof(UniverseStr));
                }
            }

            public int DisplayOffset => m_displayOffset;

            public int UniverseOffset
            {
                get => m_universeOffset;
                set
                {
                    m_universeOffset = value;
                    OnPropertyChanged(nameof(UniverseStr));
                }
            }

            public string UniverseStr
            {
                get
                {
                    // Hexadecimal mode shows the number with only the universe offset added, in
                    // parentheses: universe 10 with offset 0 reads (A). Decimal mode also adds the
                    // display offset, so with display offset 1 the same universe reads 11.
                    if (m_displayHexadecimal)
                        return String.Format(CultureInfo.CurrentCulture, "({0:X})", m_model.Universe + m_universeOffset);
                    else
                        return String.Format(CultureInfo.CurrentCulture, "{0}", m_model.Universe + m_universeOffset + m_displayOffset);
                }
            }

            public enum EState
            {
                inactive,
                active,
                error,
                warning,
            }
            /// <summary>
            /// Written only by updateState and not announced; pages read it when refreshStatus
            /// runs.
            /// </summary>
            public EState State { get; private set; }

            public bool IsActive
            {
                get => m_isActive;
                set
                {
                    if (m_isActive == value)
                        return;
                    m_isActive = value;
                    // State is refreshed before the notifications, and IsUsed is raised because it
                    // depends on activity.
                    updateState();
                    OnPropertyChanged(nameof(IsActive));
                    OnPropertyChanged(nameof(IsUsed));
                }
            }
            bool m_isActive;

            /// <summary>
            /// A row counts as used when it is active, has its own IP, or has an explicit card.
            /// This drives the ShowUsedOnly filter and auto-balance.
            /// </summary>
            public bool IsUsed => m_isActive || !String.IsNullOrEmpty(m_model.IP) || !String.IsNullOrEmpty(m_model.NicName);

            public string IP
            {
                get
                {
                    // A pending edit is shown until the deferred write finishes, so the field does
                    // not jump back to the old model value while the user is typing.
                    if (m_deferredIP is null)
                        return m_model.IP;
                    else
                        return m_deferredIP;
                }
                set
                {
                    // Stores the shown value first, then queues the model write in the shared
                    // deferral.
                    m_deferredIP = value;
                    deferIPUpdate(m_model, this, value);
                }
            }
            string? m_deferredIP;

            /// <summary>
            /// Raw single-universe write for bulk calls, bypassing the deferred IP update path.
            /// </summary>
            public void setRawIP(string ip)
            {
                m_model.IP = ip;
            }

            public bool IsUpdatingIPDeferred
            {
                get => m_isUpdatingIPDeferred;
                set
                {
                    m_isUpdatingIPDeferred = value;
                    // Lowering the flag ends the deferred write, so the row goes back to reading
                    // the model.
                    if (!value)
                        m_deferredIP = null;
                }
            }
            bool m_isUpdatingIPDeferred;

            public string ComputedIP
            {
                get
                {
                    // Blank whenever ShowComputedIP is false.
                    if (!ShowComputedIP)
                        return "";
                    // An empty model value falls back to the page's default IP.
                    if (m_model.ComputedIP != "")
                        return m_model.ComputedIP;
                    else
                        return m_defaultIP;
                }
            }

            /// <summary>
            /// The computed IP regardless of whether it is currently shown.
            /// </summary>
            public string AlwaysComputedIP
            {
                get
                {
                    if (m_model.ComputedIP != "")
                        return m_model.ComputedIP;
                    else
                        return m_defaultIP;
                }
            }

            public int Port
            {
                get => m_model.Port;
                // The model stores a byte, so the value is cast down.
                set => m_model.Port = (byte)value;
            }

            public string NicCardLabel => NicIdentity.DisplayFor(NicName);

            public string NicName
            {
                get => m_model.NicName!;
                set
                {
                    // Empty means "let Windows decide" (the model's null).
                    m_model.NicName = string.IsNullOrEmpty(value) ? null : value;
                    // Each of these properties reads the model's NicName.
                    OnPropertyChanged(nameof(IsUsed));
                    OnPropertyChanged(nameof(NicColorBrush));
                    OnPropertyChanged(nameof(IpWarningBrush));
                    OnPropertyChanged(nameof(NicCardLabel));
                }
            }
            public List<NicOption> AvailableNics
            {
                get => m_availableNics;
                set
                {
                    // Null is coerced to an empty list so the lookups below never see null.
                    m_availableNics = value ?? new List<NicOption>();
                    OnPropertyChanged(nameof(AvailableNics));
                    OnPropertyChanged(nameof(ShowNicColor));
                    OnPropertyChanged(nameof(NicColorBrush));
                    OnPropertyChanged(nameof(IpWarningBrush));
                }
            }
            List<NicOption> m_availableNics = new List<NicOption>();
            /// <summary>
            /// Card colours are shown only when there is more than one card.
            /// </summary>
            public bool ShowNicColor => m_availableNics.Count > 1;
            public Brush? NicColorBrush
            {
                get
                {
                    string mac = m_model.NicName;
                    // Default routing has no colour, and neither does a MAC with no matching card;
                    // the comparison is case-sensitive.
                    if (string.IsNullOrEmpty(mac)) return null;
                    foreach (var n in m_availableNics)
                        if (n.Mac == mac) return n.ColorBrush;
                    return null;
                }
            }

            public Brush? IpWarningBrush
            {
                get
                {
                    string mac = m_model.NicName;
                    if (string.IsNullOrEmpty(mac)) return null;   // auto: nothing to flag
                    string ip = m_model.IP;
                    if (string.IsNullOrEmpty(ip)) return null;    // derived, fine
                    foreach (var n in m_availableNics)
                    {
                        if (n.Mac != mac) continue;
                        // A warning appears only when the IP parses and the assigned card's
                        // Contains check rejects it. Unparsable IPs and unknown cards give no
                        // warning.
                        if (IPAddress.TryParse(ip, out IPAddress addr) && !n.Contains(addr))
                            return s_ipWarnBrush;
                        return null;
                    }
                    return null;
                }
            }

            static readonly Brush s_ipWarnBrush = makeWarnBrush();
            static Brush makeWarnBrush()
            {
                var b = new SolidColorBrush(Color.FromArgb(0x66, 0xD6, 0x4F, 0x4F));
                b.Freeze();
                return b;
            }

            void updateState()
            {
                // Errors take priority over warnings, and both take priority over activity.
                if (m_model.Status.HasErrors)
                    State = EState.error;
                else if (m_model.Status.HasWarnings)
                    State = EState.warning;
                else if (m_isActive)
                    State = EState.active;
                else
                    State = EState.inactive;
            }

            public static Brush? brushForState(EState state)
            {
                // Inactive has no brush and returns null; callers choose their own fallback.
                return state switch
                {
                    EState.error => m_errorBrush,
                    EState.warning => m_warningBrush,
                    EState.active => m_activeBrush,
                    _ => null
                };
            }
            /// <summary>
            /// Being over the licence cap overrides the status colour.
            /// </summary>
            public Brush BackgroundBrush => m_model.IsOverLicenceCap ? m_overLicenceCapBrush!: brushForState(State)!;

            void m_model_IPChanged(OutputManager.UniverseOutputConfig config)
            {
                OnPropertyChanged(nameof(IP));
                OnPropertyChanged(nameof(IpWarningBrush));
                // ComputedIP is not raised during a deferred write.
                if (IsUpdatingIPDeferred)
                    return;
                OnPropertyChanged(nameof(ComputedIP));
            }

            void model_ComputedIPChanged(OutputManager.UniverseOutputConfig config)
            {
                OnPropertyChanged(nameof(ComputedIP));
                OnPropertyChanged(nameof(ShowComputedIP));
            }

            OutputManager.UniverseOutputConfig m_model;
            string m_defaultIP;
            int m_universeOffset;
            int m_displayOffset;
        }
        #endregion

        #region Brushes
        private static Brush? themeBrush(string key)
        {
            if (Application.Current == null)
                return null;            // design-time / headless
            // FindResource throws when the key is missing. The brushes are looked up once, when
            // the class's static fields are initialized, so later resource changes are not seen.
            return Application.Current.FindResource(key) as Brush;
        }

        /// <summary>
        /// Used for pages that have no active, warning or error rows.
        /// </summary>
        public static Brush? m_inactiveGrayBrush = themeBrush("SilverBrush");
        public static Brush? m_activeBrush = themeBrush("BrightTurquoiseBrush");

        // Background for universes over the licence cap; frozen so it can be shared across threads.
        public static readonly Brush? m_overLicenceCapBrush = makeOverLicenceCapBrush();
        static Brush? makeOverLicenceCapBrush()
        {
            var b = new SolidColorBrush(Color.FromRgb(0xD6, 0x4F, 0x4F));
            b.Freeze();
            return b;
        }
        public static Brush? m_errorBrush = themeBrush("RedBrush");
        public static Brush? m_warningBrush = themeBrush("DarkOrangeBrush");
        #endregion
    }
}
