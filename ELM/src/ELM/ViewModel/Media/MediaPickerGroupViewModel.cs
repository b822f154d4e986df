using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.ViewModel.Media;

/// <summary>
/// One top-level category section: a <see cref="ELM.Model.Media.Library.MediaGroup"/> holding
/// its <see cref="Entries"/> (all of them, visible-or-not — tiles are filtered via the
/// <see cref="EntriesView"/> so they can be shown/hidden without rebuilding <see cref="Entries"/>)
/// plus a count line.
/// </summary>
public partial class MediaPickerGroupViewModel : ObservableObject
{
    public MediaPickerGroupViewModel(ELM.Model.Media.Library.MediaGroup group,
                                     IEnumerable<ELM.Model.Media.Library.MediaCatalogEntry> entries,
                                     Predicate<object> filter)
    {
        Group     = group;
        Title     = ELM.Model.Media.Library.MediaGroups.displayName(group);
        Entries   = new ObservableCollection<ELM.Model.Media.Library.MediaCatalogEntry>(entries);
        TotalCount = Entries.Count;

        // A CollectionViewSource of its own gives this section a view separate from the
        // collection's default view, so its filter never touches other views bound to the same
        // entries.
        m_viewSource = new CollectionViewSource { Source = Entries };
        EntriesView  = m_viewSource.View;
        // The predicate is shared with the picker and reads its current query, so a query change
        // needs a refresh() here before tiles and counts update.
        EntriesView.Filter = filter;
        recount();
    }

    public ELM.Model.Media.Library.MediaGroup Group { get; }

    public string Title { get; }

    public ObservableCollection<ELM.Model.Media.Library.MediaCatalogEntry> Entries { get; }

    public ICollectionView EntriesView { get; }

    public int TotalCount { get; }

    [ObservableProperty]
    private int _matchCount;

    [ObservableProperty]
    private bool _isExpanded = true;

    public bool HasMatches => MatchCount > 0;

    /// <summary>Re-evaluate the filter (after the predicate's state changed) and recount.</summary>
    internal void refresh()
    {
        EntriesView.Refresh();
        recount();
    }

    private void recount()
    {
        // Use the view's Count when it exposes one; otherwise enumerate the filtered items, which
        // visits every match on each recount.
        MatchCount = EntriesView is ICollection counted
            ? counted.Count
            : EntriesView.Cast<object>().Count();
    }

    partial void OnMatchCountChanged(int value)
    {
        // HasMatches is computed, so it has to be raised by hand whenever MatchCount changes.
        OnPropertyChanged(nameof(HasMatches));
    }

    private readonly CollectionViewSource m_viewSource;
}
