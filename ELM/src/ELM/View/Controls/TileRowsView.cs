using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ELM.View.Controls
{
    /// <summary>
    /// Chunks a flat <see cref="IEnumerable"/> source into <see cref="TileRow"/>s of a
    /// width-derived size and exposes them as an observable collection. The rows
    /// collection is a WPF-bindable <c>ReadOnlyObservableCollection</c>, so a plain
    /// <c>ItemsControl</c> binds to it. An optional <c>groupKeySelector</c> opens a new
    /// row whenever the key changes, so every group starts on its own row.
    /// </summary>
    /// <remarks>
    /// <para><b>Incremental reconciliation</b>, not rebuild-from-scratch. A source
    /// mutation recomputes the target row list and then walks it against the live
    /// collection, keeping the <see cref="TileRow"/> object whenever its group key is
    /// unchanged and swapping only the slot whose key differs. <see cref="refresh"/>
    /// re-chunks on demand.</para>
    ///
    /// <para><b>Width-driven, decoupled from layout.</b> The width is a plain input
    /// swapped in by the consumer, and the chunking is a pure function of
    /// (source, itemWidth, availableWidth). Same width, same rows.</para>
    ///
    /// <para><see cref="Dispose"/> detaches from the source's change notifications.</para>
    /// </remarks>
    public sealed class TileRowsView : INotifyPropertyChanged, IDisposable
    {
        // -------------------------------------------------------------
        // Grouping
        // -------------------------------------------------------------

        /// <summary>Materialisation target for one row before it is reconciled in.</summary>
        private sealed class PendingRow
        {
            public PendingRow(object groupKey, bool isFirstInGroup)
            {
                GroupKey      = groupKey;
                IsFirstInGroup = isFirstInGroup;
                Items         = new List<object>();
            }

            public object          GroupKey       { get; }
            public bool            IsFirstInGroup { get; }
            public List<object>    Items          { get; }
        }

        // -------------------------------------------------------------
        // Optional grouping
        // -------------------------------------------------------------

        /// <summary>Key selector for an optional grouping; ignored when null.</summary>
        private readonly Func<object, object> m_groupKeySelector;

        /// <summary>Comparator for group keys; <see cref="EqualityComparer{Object}.Default"/> when none is given.</summary>
        private readonly IEqualityComparer<object> m_groupKeyComparer;

        // -------------------------------------------------------------
        // Rows
        // -------------------------------------------------------------

        private readonly ObservableCollection<TileRow> m_rows = new ObservableCollection<TileRow>();

        /// <summary>WPF-bindable, read-only view of the rows; a host <c>ItemsControl</c>
        /// binds to this rather than to the mutable backing collection.</summary>
        public ReadOnlyObservableCollection<TileRow> Rows { get; }

        // -------------------------------------------------------------
        // Source
        // -------------------------------------------------------------

        private IEnumerable             m_source;
        private INotifyCollectionChanged m_sourceNotifier;
        private double                  m_itemWidth;
        private double                  m_availableWidth;
        private int                     m_itemsPerRow = 1;
        private int                     m_itemCount;
        private bool                    m_disposed;

        /// <summary>The flat item collection this view chunks. Settable: swapping it
        /// re-subscribes (when the new value is observable) and rebuilds.</summary>
        public IEnumerable Source
        {
            get { return m_source; }
            set
            {
                // Setting the same instance again is ignored, so it neither re-subscribes nor
                // rebuilds; a changed collection behind the same reference is picked up through
                // its notifications or refresh.
                if (ReferenceEquals(m_source, value))
                    return;

                // attach first unhooks the old source, so the view never listens to two
                // collections at once.
                attach(value);
                raise();
                rebuild();
            }
        }

        /// <summary>
        /// Represented width of one item, used to derive the columns-per-row count.
        /// Changing it re-derives the count and rebuilds.
        /// </summary>
        public double ItemWidth
        {
            get { return m_itemWidth; }
            set
            {
                // Equals rather than == also treats two NaN values as equal, so assigning NaN
                // twice does not rebuild twice.
                if (m_itemWidth.Equals(value))
                    return;

                m_itemWidth = value;
                raise();
                rebuild();
            }
        }

        /// <summary>
        /// Width to chunk the items into, swapped in by the consumer. Rows are rebuilt
        /// only when the derived columns-per-row count changes.
        /// </summary>
        public double AvailableWidth
        {
            get { return m_availableWidth; }
            set
            {
                if (m_availableWidth.Equals(value))
                    return;

                m_availableWidth = value;
                raise();

                // The check compares the would-be count against the current one, so a width change
                // that keeps the same number of columns raises AvailableWidth but leaves every row
                // untouched.
                if (TileLayoutMath.itemsPerRow(m_availableWidth, m_itemWidth) != m_itemsPerRow)
                    rebuild();
            }
        }

        /// <summary>Chunk size the current width divides to.</summary>
        public int ItemsPerRow
        {
            get { return m_itemsPerRow; }
            private set
            {
                if (m_itemsPerRow == value)
                    return;

                m_itemsPerRow = value;
                raise(nameof(ItemsPerRow));
            }
        }

        /// <summary>Total items across all rows, for a host to size its container.</summary>
        public int ItemCount
        {
            get { return m_itemCount; }
            private set
            {
                if (m_itemCount == value)
                    return;

                m_itemCount = value;
                raise();
                // IsEmpty has no setter and derives from the count, so its change is raised here
                // alongside ItemCount.
                raise(nameof(IsEmpty));
            }
        }

        /// <summary>True when the source has no items — a host's "empty" trigger.</summary>
        public bool IsEmpty
        {
            get { return m_itemCount == 0; }
        }

        // -------------------------------------------------------------
        // INotifyPropertyChanged
        // -------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        // -------------------------------------------------------------
        // Construction
        // -------------------------------------------------------------

        /// <summary>
        /// <paramref name="itemWidth"/> is the represented width of one item; it and
        /// <see cref="AvailableWidth"/> together set how many items each row holds.
        /// 
        ///  <paramref name="groupKeySelector"/> opens a new row whenever
        /// the key changes, so a group's items get their own rows rather than mixing
        /// with the previous group's. It is folded into the same chunking loop, so a
        /// group's tail is closed exactly like a full row.
        /// </summary>
        public TileRowsView(IEnumerable source,
                            double itemWidth,
                            Func<object, object> groupKeySelector = null,
                            IEqualityComparer<object> groupKeyComparer = null)
        {
            m_itemWidth           = itemWidth;
            m_groupKeySelector    = groupKeySelector;
            // Row matching in reconcile uses this comparer even without a key selector; every key
            // is then null and compares equal.
            m_groupKeyComparer    = groupKeyComparer ?? EqualityComparer<object>.Default;
            Rows                  = new ReadOnlyObservableCollection<TileRow>(m_rows);

            attach(source);
            rebuild();
        }

        /// <summary>
        /// Re-chunk the source.
        /// </summary>
        public void refresh()
        {
            rebuild();
        }

        /// <summary>
        /// Detach from the source's change notifications. After this, the view no
        /// longer rebuilds.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
                return;

            m_disposed = true;
            detach();
        }

        // -------------------------------------------------------------
        // Building
        // -------------------------------------------------------------

        /// <summary>
        /// Recompute the target rows from the source, then reconcile them into the live
        /// collection. One <c>CollectionChanged</c> per Add/Remove/Replace in the rows
        /// collection.
        /// </summary>
        private void rebuild()
        {
            // After Dispose no path rebuilds, including a late source notification or a property
            // set by the consumer.
            if (m_disposed)
                return;

            // The width is derived before chunking and stored only after reconcile, so ItemsPerRow
            // and ItemCount notifications fire once the rows already match them.
            int width = TileLayoutMath.itemsPerRow(m_availableWidth, m_itemWidth);

            List<PendingRow> pending = chunk(width);

            reconcile(pending);

            ItemsPerRow = width;

            ItemCount   = countOf(pending);
        }

        /// <summary>
        /// The pure (source, width) to rows pass — no side effects besides building the
        /// list. Kept separate from the reconciler so that the chunking rule is testable
        /// in isolation from the live-collection diff it feeds.
        /// </summary>
        private List<PendingRow> chunk(int width)
        {
            List<PendingRow> rows = new List<PendingRow>();

            if (m_source == null)
                return rows;

            PendingRow current = null;

            foreach (object item in m_source)
            {
                object key = (m_groupKeySelector != null) ? m_groupKeySelector(item)
                                                          : null;

                // With no key selector every item counts as the same group, so rows break only on
                // width; with one, a key change always closes the current row even if it has room.
                bool sameGroup = current != null
                              && (m_groupKeySelector == null
                                  || m_groupKeyComparer.Equals(current.GroupKey, key));

                // Open a new row when the row is full or the group key changes.
                bool fits = current != null && current.Items.Count < width;

                if (!sameGroup || !fits)
                {
                    // Only the first row of each group is marked first: a row opened because the
                    // previous one filled up shares its key and stays false.
                    bool newGroup = current == null
                                 || (m_groupKeySelector != null
                                     && !m_groupKeyComparer.Equals(current.GroupKey, key));

                    current = new PendingRow(key, newGroup);
                    rows.Add(current);
                }

                current.Items.Add(item);
            }

            return rows;
        }

        /// <summary>
        /// Walk <paramref name="target"/> (the freshly chunked rows) against the live
        /// <see cref="m_rows"/>: keep a live row whenever its group key is unchanged,
        /// recycle it in place when only its items changed, and swap only the slot whose
        /// key differs. Anything past the end of the target is trimmed off the back.
        /// </summary>
        private void reconcile(List<PendingRow> target)
        {
            for (int index = 0; index < target.Count; index++)
            {
                PendingRow wanted = target[index];
                // Rows match by position and group key alone, so two rows of the same group at the
                // same index count as the same row even when their items differ; their items are
                // then patched in place.
                bool keep = index < m_rows.Count
                         && m_groupKeyComparer.Equals(m_rows[index].GroupKey, wanted.GroupKey);

                if (keep)
                {
                    updateItems(m_rows[index], wanted.Items);
                    // A kept row may hold a different place in the group than before, so its index
                    // and first-in-group flag are rewritten every pass rather than trusted.
                    m_rows[index].RowIndex        = index;
                    m_rows[index].IsFirstInGroup  = wanted.IsFirstInGroup;
                }
                else
                {
                    TileRow fresh = build(wanted, index);

                    // Replacing an existing slot raises one Replace instead of a Remove plus an
                    // Add, so the container for that slot is swapped without shifting the rows
                    // after it.
                    if (index < m_rows.Count)
                        m_rows[index] = fresh;
                    else
                        m_rows.Add(fresh);
                }
            }

            // Trim rows that no longer have a slot (source shrank, or a row collapsed
            // and its successors rolled into a fuller chunk).
            while (m_rows.Count > target.Count)
                m_rows.RemoveAt(m_rows.Count - 1);
        }

        private static TileRow build(PendingRow pending, int index)
        {
            TileRow row = new TileRow(pending.GroupKey)
            {
                RowIndex       = index,
                IsFirstInGroup = pending.IsFirstInGroup,
            };

            foreach (object item in pending.Items)
                row.Items.Add(item);

            return row;
        }

        private static void updateItems(TileRow row, List<object> items)
        {
            // In-place, slot-by-slot. Equal references are skipped so a diff that touched
            // a neighbour does not re-bind an unaffected cell.
            int overlap = Math.Min(row.Items.Count, items.Count);

            for (int index = 0; index < overlap; index++)
            {
                // Equal references are left alone, so an unchanged cell raises no Replace and
                // keeps its binding.
                if (!ReferenceEquals(row.Items[index], items[index]))
                    row.Items[index] = items[index];
            }

            // Append the missing tail, then trim the surplus off the back.
            for (int index = row.Items.Count; index < items.Count; index++)
                row.Items.Add(items[index]);

            while (row.Items.Count > items.Count)
                row.Items.RemoveAt(row.Items.Count - 1);
        }

        private static int countOf(List<PendingRow> rows)
        {
            int total = 0;

            foreach (PendingRow row in rows)
                total += row.Items.Count;

            return total;
        }

        // -------------------------------------------------------------
        // Source wiring
        // -------------------------------------------------------------

        private void attach(IEnumerable source)
        {
            detach();

            m_source         = source;
            m_sourceNotifier = source as INotifyCollectionChanged;

            if (m_sourceNotifier != null)
                m_sourceNotifier.CollectionChanged += onSourceChanged;
        }

        private void detach()
        {
            // Safe to call twice, and when the source never raised change notifications there is
            // nothing to unhook.
            if (m_sourceNotifier == null)
                return;

            m_sourceNotifier.CollectionChanged -= onSourceChanged;
            m_sourceNotifier = null;
        }

        private void onSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Rebuild on every mutation rather than act on the edit particulars. The
            // reconciler keeps every row whose group is unchanged, so only a genuinely
            // moved or replaced cell re-binds.
            rebuild();
        }

        // -------------------------------------------------------------
        // Raising change notifications
        // -------------------------------------------------------------

        private void raise([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
