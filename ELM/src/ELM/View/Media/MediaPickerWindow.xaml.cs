/*
 * Shows catalog entries as selectable tiles and returns either the chosen effects or a single
 * launcher entry. Tiles live in one collection whose filtered view follows the view model's query;
 * TileRowsView packs the visible tiles into rows, and those rows are grouped for display in the
 * tiles control. Mouse and keyboard handlers share the current tile and a range anchor, which
 * filter changes reset. Tiles that need a dialog are never multi-selected: picking one closes the
 * window with LauncherEntry set. Window position and the grayscale choice are static, so every
 * instance in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ELM.Model.Media.Library;
using ELM.View.Controls;
using ELM.ViewModel.Media;
using MahApps.Metro.Controls;

namespace ELM.View.Media {
	public partial class MediaPickerWindow : MetroWindow {
		/// <summary>
		/// Restored at the end of the constructor and saved in OnClosing, so each new picker opens
		/// where the last one closed.
		/// </summary>
		private static readonly ViewConstants.WindowPosition s_position = new ViewConstants.WindowPosition();
		private const double TileAdvance = 120.0;
		/// <summary>
		/// Static so the grayscale choice carries over to later windows; new tiles copy it when
		/// created.
		/// </summary>
		private static bool s_grayscale;
		private readonly MediaPickerViewModel m_viewModel;
		private readonly ObservableCollection<MediaTileViewModel> m_tiles;
		private readonly CollectionViewSource m_tilesViewSource;
		private readonly CollectionViewSource m_groupedRowsSource;
		private readonly ICollectionView m_tilesView;
		private readonly TileRowsView m_rows;
		private readonly Dictionary<MediaGroup, MediaPickerGroupViewModel> m_groups;
		private INotifyCollectionChanged m_filterNotifier;
		private MediaTileViewModel m_current;
		private string m_matchCountFormat;
		/// <summary>
		/// Index into the visible tiles where a Shift range starts; -1 means there is none, and
		/// Shift ranges are then ignored.
		/// </summary>
		private int m_anchor = -1;

		public MediaPickerWindow() : this(MediaCatalog.build(null)) {}

		public IReadOnlyList<MediaCatalogEntry> SelectedEffects { get; private set; } = Array.Empty<MediaCatalogEntry>();

		public MediaPickerWindow(IReadOnlyList<MediaCatalogEntry> entries) {
			InitializeComponent();
			m_viewModel = new MediaPickerViewModel(entries ?? Array.Empty<MediaCatalogEntry>());
			DataContext = m_viewModel;

			m_groups = m_viewModel.Groups.ToDictionary(a => a.Group, a => a);
			// Tiles are ordered by their group's position in Groups, and entries whose group is
			// not listed go last; OrderBy is stable, so for Groups [A, B] and entries B1, X1, A1
			// the order becomes A1, B1, X1.
			Dictionary<MediaGroup, int> sectionRank = new Dictionary<MediaGroup, int>();
			for (int i = 0; i < m_viewModel.Groups.Count; i++)
				sectionRank[m_viewModel.Groups[i].Group] = i;
			m_tiles = new ObservableCollection<MediaTileViewModel>(
				m_viewModel.AllEntries.OrderBy(a => sectionRank.TryGetValue(a.Group, out int rank) ? rank : int.MaxValue)
					.Select(a => new MediaTileViewModel(a) { Grayscale = s_grayscale }));
			m_tilesViewSource = new CollectionViewSource { Source = m_tiles };
			m_tilesView = m_tilesViewSource.View;
			// Only tiles matching the view model's Query stay in the view; any other item is
			// rejected.
			m_tilesView.Filter = tilePassesFilter;
			m_rows = new TileRowsView(m_tilesView, TileAdvance,
				a => m_groups[((MediaTileViewModel) a).Entry.Group],
				null);
			m_groupedRowsSource = new CollectionViewSource { Source = m_rows.Rows };
			m_groupedRowsSource.GroupDescriptions.Add(new PropertyGroupDescription(HelixKeys.key_00005281672BDCDBL));
			tiles.ItemsSource = m_groupedRowsSource.View;
			TileRowLayout.SetRowsView(tiles, m_rows);

			// A change on EntriesView is taken as a new filter result and triggers
			// onFilterApplied.
			m_filterNotifier = m_viewModel.EntriesView;
			if (m_filterNotifier != null)
				m_filterNotifier.CollectionChanged += onFilterApplied;
			m_viewModel.PropertyChanged += onViewModelPropertyChanged;

			grayscaleBox.IsChecked = s_grayscale;
			grayscaleBox.Click += grayscaleBox_Click;
			okBtn.Click += okBtn_Click;
			Loaded += onLoaded;

			m_matchCountFormat = Localizer.T(HelixKeys.key_000052F8E10D6248L, HelixKeys.key_00005FDC42E52CA0L);
			updateMatchCount();

			// A window cannot own itself, so the owner is set only when this is not the main
			// window.
			if (Application.Current != null && Application.Current.MainWindow != this)
				Owner = Application.Current.MainWindow;
			s_position.restore(this);
		}

		public MediaCatalogEntry LauncherEntry { get; private set; }

		public bool Grayscale { get { return s_grayscale; } }

		private bool tilePassesFilter(object a) {
			MediaTileViewModel tile = a as MediaTileViewModel;
			return tile != null && m_viewModel.Query.matches(tile.Entry);
		}

		/// <summary>
		/// Refreshes the filter first, then deselects tiles that are now hidden, so a later accept
		/// cannot return entries the user no longer sees. The anchor is dropped because visible
		/// indices have shifted.
		/// </summary>
		private void onFilterApplied(object sender, NotifyCollectionChangedEventArgs a) {
			m_tilesView.Refresh();
			HashSet<MediaTileViewModel> visible = new HashSet<MediaTileViewModel>(visibleTiles());
			foreach (MediaTileViewModel tile in m_tiles)
				if (tile.IsSelected && !visible.Contains(tile))
					tile.IsSelected = false;
			if (m_current != null && !visible.Contains(m_current))
				m_current = null;
			m_anchor = -1;
		}

		private void onViewModelPropertyChanged(object sender, PropertyChangedEventArgs a) {
			if (a.PropertyName == HelixKeys.key_00005CA86CEB63F7L)
				updateMatchCount();
		}

		private void updateMatchCount() {
			matchCountText.Text = string.Format(CultureInfo.CurrentCulture, m_matchCountFormat, m_viewModel.MatchCount, m_viewModel.TotalCount);
		}

		private List<MediaTileViewModel> visibleTiles() {
			return m_tilesView.Cast<MediaTileViewModel>().ToList();
		}

		private void tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs a) {
			MediaTileViewModel tile = (sender as FrameworkElement)?.DataContext as MediaTileViewModel;
			if (tile == null)
				return;
			a.Handled = true;
			// A launcher tile is accepted at once and skips all selection handling below.
			if (tile.NeedsDialog) {
				acceptLauncher(tile);
				return;
			}

			List<MediaTileViewModel> visible = visibleTiles();
			int index = visible.IndexOf(tile);
			// Ctrl toggles one tile, Shift with an anchor selects a range, and a plain click
			// selects only this tile. A double click then accepts with the selection just made.
			if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) {
				tile.IsSelected = !tile.IsSelected;
				m_anchor = index;
			} else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && m_anchor >= 0 && index >= 0) {
				selectRange(visible, m_anchor, index);
			} else {
				selectOnly(tile);
				m_anchor = index;
			}
			m_current = tile;

			if (a.ClickCount > 1)
				accept();
		}

		private void selectOnly(MediaTileViewModel tile) {
			foreach (MediaTileViewModel other in m_tiles)
				other.IsSelected = (other == tile);
		}

		private void selectRange(List<MediaTileViewModel> visible, int from, int to) {
			foreach (MediaTileViewModel tile in m_tiles)
				tile.IsSelected = false;
			// The range is clamped to the visible list; an anchor of 5 and a click at 2 select
			// indices 2 through 5, skipping launcher tiles.
			int low = Math.Max(0, Math.Min(from, to));
			int high = Math.Min(visible.Count - 1, Math.Max(from, to));
			for (int i = low; i <= high; i++)
				if (!visible[i].NeedsDialog)
					visible[i].IsSelected = true;
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e) {
			switch (e.Key) {
				case Key.Up:
					// Up and Down move by one row of tiles, and at least one tile when ItemsPerRow
					// is zero.
					moveCursor(-Math.Max(1, m_rows.ItemsPerRow), e);
					break;
				case Key.Down:
					moveCursor(Math.Max(1, m_rows.ItemsPerRow), e);
					break;
				case Key.Left:
					// Left and Right move tiles only when the search box caret cannot move that
					// way, so arrows still edit text.
					if (!caretCanMove(-1))
						moveCursor(-1, e);
					break;
				case Key.Right:
					if (!caretCanMove(1))
						moveCursor(1, e);
					break;
				case Key.Enter:
					if (acceptFromKeyboard())
						e.Handled = true;
					break;
			}
			base.OnPreviewKeyDown(e);
		}

		private bool caretCanMove(int direction) {
			if (!searchBox.IsKeyboardFocusWithin)
				return false;
			if (searchBox.SelectionLength > 0)
				return true;
			// With text "abc" and the caret at 3, Right cannot move the caret, so the tile cursor
			// moves instead.
			return direction >= 0 ? searchBox.CaretIndex < (searchBox.Text ?? "").Length : searchBox.CaretIndex > 0;
		}

		/// <summary>
		/// Accepts when a tile is current or selected. With neither, a filter that leaves exactly
		/// one tile accepts that tile; otherwise Enter is left unhandled.
		/// </summary>
		private bool acceptFromKeyboard() {
			m_viewModel.refresh();
			if (m_current != null || m_tiles.Any(a => a.IsSelected)) {
				accept();
				return true;
			}

			List<MediaTileViewModel> visible = visibleTiles();
			if (visible.Count == 1) {
				m_current = visible[0];
				if (!m_current.NeedsDialog)
					m_current.IsSelected = true;
				accept();
				return true;
			}
			return false;
		}

		private void moveCursor(int step, KeyEventArgs e) {
			List<MediaTileViewModel> visible = visibleTiles();
			if (visible.Count == 0)
				return;
			int cursor = m_current == null ? -1 : visible.IndexOf(m_current);
			// With no current tile the cursor lands on the first tile whatever the step; otherwise
			// it is clamped, so with 10 visible tiles, current 8 and step 4 it lands on 9.
			int next = cursor < 0 ? 0 : Math.Min(visible.Count - 1, Math.Max(0, cursor + step));
			MediaTileViewModel target = visible[next];
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && m_anchor >= 0) {
				selectRange(visible, m_anchor, next);
			} else if (!target.NeedsDialog) {
				selectOnly(target);
				m_anchor = next;
			} else {
				m_anchor = next;
			}
			m_current = target;
			revealTile(target);
			e.Handled = true;
		}

		private void revealTile(MediaTileViewModel tile) {
			MediaPickerGroupViewModel group;
			// The tile's group is expanded before scrolling so its row can be brought into view;
			// scroll errors are swallowed.
			if (m_groups.TryGetValue(tile.Entry.Group, out group))
				group.IsExpanded = true;
			TileRow row = m_rows.Rows.FirstOrDefault(a => a.Items.Contains(tile));
			if (row == null)
				return;
			try {
				tiles.ScrollIntoView(row);
			} catch {}
		}

		private void grayscaleBox_Click(object sender, RoutedEventArgs a) {
			// Updates the shared flag and pushes it to every existing tile, hidden ones included.
			s_grayscale = grayscaleBox.IsChecked == true;
			foreach (MediaTileViewModel tile in m_tiles)
				tile.Grayscale = s_grayscale;
		}

		private void okBtn_Click(object sender, RoutedEventArgs a) {
			accept();
		}

		private void accept() {
			// A current launcher tile takes priority over any selected tiles.
			if (m_current != null && m_current.NeedsDialog) {
				acceptLauncher(m_current);
				return;
			}
			// Launcher entries are left out of the returned effects.
			SelectedEffects = m_tiles.Where(a => a.IsSelected && !a.Entry.NeedsDialog).Select(a => a.Entry).ToList();
			DialogResult = true;
		}

		private void acceptLauncher(MediaTileViewModel tile) {
			LauncherEntry = tile.Entry;
			// A launcher result always comes with an empty effect list, so callers can tell the
			// two outcomes apart.
			SelectedEffects = Array.Empty<MediaCatalogEntry>();
			DialogResult = true;
		}

		private void onLoaded(object sender, RoutedEventArgs a) {
			searchBox.Focus();
			Keyboard.Focus(searchBox);
		}

		protected override void OnClosing(CancelEventArgs e) {
			s_position.save(this);
			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e) {
			// Detaches from the view model's events, disposes the row layout, clears the filter
			// and then disposes the view model.
			if (m_filterNotifier != null) {
				m_filterNotifier.CollectionChanged -= onFilterApplied;
				m_filterNotifier = null;
			}
			m_viewModel.PropertyChanged -= onViewModelPropertyChanged;
			m_rows.Dispose();
			m_tilesView.Filter = null;
			m_viewModel.Dispose();
			base.OnClosed(e);
		}
	}
}
