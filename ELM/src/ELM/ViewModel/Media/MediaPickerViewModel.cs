using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ELM.ViewModel.Media;

/// <summary>
/// The media picker window's state: the full catalog, the category sections
/// (each with its own count), the search filter and the selected entry.
/// </summary>
public partial class MediaPickerViewModel : ObservableObject, IDisposable
{
    public MediaPickerViewModel()
        : this(ELM.Model.Media.Library.MediaCatalog.build(null))
    {
    }

    public MediaPickerViewModel(IReadOnlyList<ELM.Model.Media.Library.MediaCatalogEntry> entries)
    {
        AllEntries = entries ?? Array.Empty<ELM.Model.Media.Library.MediaCatalogEntry>();
        Entries    = new ObservableCollection<ELM.Model.Media.Library.MediaCatalogEntry>(AllEntries);

        m_entriesViewSource = new CollectionViewSource { Source = Entries };
        EntriesView         = m_entriesViewSource.View;
        // Every view starts with the empty query, which is assumed to let all entries through
        // until FilterText is set.
        EntriesView.Filter  = a => a is ELM.Model.Media.Library.MediaCatalogEntry entry && m_query.matches(entry);

        // Group by group in one pass over the entries (catalog order), then wrap each group's
        // entries in its own section view-model.
        var byGroup = AllEntries.GroupBy(a => a.Group).ToDictionary(a => a.Key, a => a.ToList());
        // Every group in MediaGroups.All gets a section even when the catalog has none of its
        // entries, so an empty section just reports zero counts; entries whose group is missing
        // from All get no section.
        Groups = new ObservableCollection<MediaPickerGroupViewModel>(
            ELM.Model.Media.Library.MediaGroups.All
               .Select(a => new MediaPickerGroupViewModel(
                               a,
                               byGroup.TryGetValue(a, out var items) ? items : Enumerable.Empty<ELM.Model.Media.Library.MediaCatalogEntry>(),
                               a => passesFilter(a)))
               .OrderBy(a => a.Title, StringComparer.CurrentCulture));

        // Runs after Groups is built because the total is the sum of the sections' counts.
        recount();
    }

    /// <summary>Every catalog entry, independent of the current filter.</summary>
    public IReadOnlyList<ELM.Model.Media.Library.MediaCatalogEntry> AllEntries { get; }

    /// <summary>Every catalog entry, unfiltered.</summary>
    public ObservableCollection<ELM.Model.Media.Library.MediaCatalogEntry> Entries { get; }

    /// <summary>The live, filtered view of <see cref="Entries"/> preserving catalog order.</summary>
    public ICollectionView EntriesView { get; }

    /// <summary>The category sections, sorted by title.</summary>
    public ObservableCollection<MediaPickerGroupViewModel> Groups { get; }

    [ObservableProperty]
    private string _filterText = "";

    [ObservableProperty]
    private ELM.Model.Media.Library.MediaCatalogEntry? _selectedEntry;

    [ObservableProperty]
    private int _matchCount;

    /// <summary>True when the filter yields nothing — drives the picker's "no media found" message.</summary>
    public bool IsEmptyResult => MatchCount == 0;

    public int TotalCount => AllEntries.Count;

    /// <summary>The parsed search query (what FilterText compiles into).</summary>
    public ELM.Model.Media.Library.MediaSearchQuery Query => m_query;

    [RelayCommand]
    private void ExpandAll()
    {
        foreach (var g in Groups) g.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var g in Groups) g.IsExpanded = false;
    }

    [RelayCommand]
    private void ClearFilter()
    {
        FilterText = "";
    }

    /// <summary>Re-evaluate every view and recount — the catalog stays loaded.</summary>
    public void refresh()
    {
        refreshView();
    }

    private bool passesFilter(object arg) =>
        arg is ELM.Model.Media.Library.MediaCatalogEntry entry && m_query.matches(entry);

    private void refreshView()
    {
        // Null-conditional only as a guard; the constructor always sets EntriesView.
        EntriesView?.Refresh();
        foreach (var g in Groups) g.refresh();
        // Sections refresh first so the total sums counts that already reflect the new query.
        recount();
    }

    private void recount()
    {
        // A catalog entry counts once because each one sits in exactly one section; MatchCount
        // does not come from EntriesView.
        MatchCount = Groups.Sum(a => a.MatchCount);
    }

    /// <summary>
    /// Restart the debounce timer so the views refresh once, after typing pauses.
    /// </summary>
    private void scheduleDebouncedRefresh()
    {
        if (m_filterDebounce == null)
        {
            m_filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // The tick stops the timer first, so a single pause yields a single refresh instead of
            // one every 150 ms.
            m_filterDebounce.Tick += (_, _) =>
            {
                m_filterDebounce.Stop();
                refreshView();
            };
        }

        // Stop then Start restarts the interval: typing at 100 ms gaps puts off the refresh until
        // 150 ms after the last key.
        m_filterDebounce.Stop();
        m_filterDebounce.Start();
    }

    public void Dispose()
    {
        if (m_disposed) return;
        m_disposed = true;

        if (m_filterDebounce != null)
        {
            m_filterDebounce.Stop();
            m_filterDebounce = null;
        }

        // Clearing the filters drops the views' delegates that refer back to this view-model.
        if (EntriesView != null) EntriesView.Filter = null;
        foreach (var g in Groups)
        {
            if (g.EntriesView != null) g.EntriesView.Filter = null;
        }
    }

    private ELM.Model.Media.Library.MediaSearchQuery m_query = ELM.Model.Media.Library.MediaSearchQuery.Empty;
    private readonly CollectionViewSource m_entriesViewSource;
    private DispatcherTimer? m_filterDebounce;
    private bool m_disposed;

    partial void OnFilterTextChanged(string value)
    {
        // The query is parsed right away so Query is current even while the view refresh is still
        // waiting.
        m_query = ELM.Model.Media.Library.MediaSearchQuery.parse(value);

        // Skip the debounce only when there's no Dispatcher to host a timer (i.e. unit tests
        // construct the view-model without a running Application) — anywhere else, debounce.
        if (Application.Current == null) refreshView();
        else scheduleDebouncedRefresh();
    }

    partial void OnMatchCountChanged(int value)
    {
        OnPropertyChanged(nameof(IsEmptyResult));
    }
}
