/*
 * Wraps a scheduler Playlist model so WPF can bind to it. Setters write through to the model, and
 * the model's change events come back through the playlist_* handlers, which raise PropertyChanged
 * and mostly set the main view's HasBeenModified flag. Items mirrors the playlist's items as
 * PlaylistItemViewModel wrappers, kept in step by the ItemAdded and ItemRemoved handlers and by
 * moveItem and deletItem. The manual duration is stored in the model in milliseconds but shown as
 * a number plus a unit, and the unit is derived from the stored value. Items can be copied to and
 * pasted from the clipboard as XML, and an edit to one selected item is copied to the other
 * selected items.
 */
using TalmeZa.View;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using TalmeZa.Model.Media;
using TalmeZa.Model.Scheduler;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows;
using TalmeZa.Model;
using GalaSoft.MvvmLight.Threading;
using System.Xml;
using System.Collections.ObjectModel;
using TalmeZa.View.Dialogs;
using TalmeZa.Model.Media.Emitter;
using TalmeZa.Model.Media.Source;
using TalmeZa.Model.Media.Storage;
using MahApps.Metro.Controls.Dialogs;

namespace TalmeZa.ViewModel.Scheduler
{
	public class PlaylistViewModel : ViewModelBase
	{
		private IMainView m_mainView;

		/// <summary>
		/// Custom clipboard format name, used both to write items in copyItems and to find them in
		/// paste.
		/// </summary>
		public const string CLIPBOARD_PLAYLIST_ITEMS = "torririo-led-playlist-items";

		public enum EDurationTimeUnit { seconds, minutes, hours };

		/// <summary>
		/// Set only while updateManualDuration writes the model, so
		/// playlist_ManualDurationMsChanged can tell the view model's own writes from outside ones.
		/// </summary>
		private bool m_isUpdatingManualDuration = false;
		/// <summary>
		/// Milliseconds per EDurationTimeUnit, indexed by the enum's integer value: seconds 0,
		/// minutes 1, hours 2.
		/// </summary>
		int[] m_msPerUnit = new[] { 1000, 60 * 1000, 60 * 60 * 1000 };

		/// <summary>
		/// Kept while AutoDuration is on, so turning it off restores it; the default 60 minutes
		/// becomes 3,600,000 ms.
		/// </summary>
		long m_manualDuration = 60; // in user defined time unit
		EDurationTimeUnit m_manualDurationTimeUnit = EDurationTimeUnit.minutes;

		public PlaylistViewModel(Playlist playlist, IMainView mainView)
		{
			m_mainView = mainView;
			m_playlist = playlist;
			playlist.ItemAdded += playlist_ItemAdded;
			playlist.ItemRemoved += playlist_ItemRemoved;
			playlist.NameChanged += playlist_NameChanged;
			playlist.StartTimeChanged += playlist_StartTimeChanged;
			playlist.IsPlayingChanged += playlist_IsPlayingChanged;
			playlist.ActiveDaysChanged += playlist_ActiveDaysChanged;
			playlist.TransitionMsChanged += playlist_TransitionMsChanged;
			playlist.TransitionComplexityChanged += playlist_TransitionComplexityChanged;
			playlist.IntensityLevelChanged += playlist_IntensityLevelChanged;
			playlist.SpeedChanged += playlist_SpeedChanged;
			playlist.DurationMsChanged += playlist_DurationMsChanged;
			playlist.ManualDurationMsChanged += playlist_ManualDurationMsChanged;
			playlist.IsLoopingChanged += playlist_IsLoopingChanged;
			playlist.DateChanged += playlist_DateChanged;

			// Wraps the items already in the playlist and hooks each wrapper's PropertyChanged;
			// later additions come in through playlist_ItemAdded.
			foreach (PlaylistItem item in playlist.Items)
				{
					PlaylistItemViewModel itemVm = new PlaylistItemViewModel(item);
					m_items.Add(itemVm);
					itemVm.PropertyChanged += PlayListItemViewModel_PropertyChanged;
				}

			// Derives the shown number and unit from a manual duration already stored in the
			// model; with 0 ms the defaults above stay.
			updateManualDurationFromModel();
		}

		/// <summary>
		/// Fixed list of choices for binding, built anew on each read.
		/// </summary>
		public MediaCrossfader.EComplexity[] TransitionComplexities
		{
			get
			{
				return new MediaCrossfader.EComplexity[] { MediaCrossfader.EComplexity.crossfade, MediaCrossfader.EComplexity.simple, MediaCrossfader.EComplexity.moderate, MediaCrossfader.EComplexity.complex };
			}
		}

		public MediaCrossfader.EComplexity TransitionComplexity
		{
			get { return Model.TransitionComplexity; }
			set 
			{ 
				Model.TransitionComplexity = value;
				m_mainView.HasBeenModified = true;
			}
		}

		void playlist_TransitionComplexityChanged(Model.Scheduler.Playlist playlist)
		{
			RaisePropertyChanged("TransitionComplexity");
		}

		void playlist_IsLoopingChanged(Model.Scheduler.Playlist playlist)
		{
			RaisePropertyChanged("DurationStr");
			RaisePropertyChanged("IsLooping"); 
		}

		void playlist_DurationMsChanged(Model.Scheduler.Playlist playlist)
		{
			RaisePropertyChanged("DurationStr");
		}

		public void refresh()
		{
			// Only a playing playlist has a running play time, so nothing is refreshed otherwise.
			if (IsPlaying)
			{
				RaisePropertyChanged("PlayStatusStr");

				PlaylistItemViewModel playingItem = m_items.FirstOrDefault(i => i.IsPlaying);
				if (playingItem != null)
					playingItem.refresh();
			}
		}

		public IMainView MainView { get { return m_mainView; } }

		private Playlist m_playlist;
		public Playlist Model { get { return m_playlist; } }

		public bool IsInstructionVisible
		{
			// True when there are no item wrappers; the item handlers raise its change notice.
			get { return m_items.Count == 0; }
		}

		public void play(PlaylistItemViewModel item)
		{
			m_playlist.PlayingItem = item.Model;
		}

		public void play()
		{
			m_playlist.start();
		}

		public string DurationStr
		{
			get
			{
				long durationMs = m_playlist.DurationMs;
				// Zero or negative means no fixed length; for example 90,000 ms on a looping
				// playlist shows the formatted time followed by "/loop".
				if (durationMs > 0)
				{
					string str = ViewConstants.formatTimeHoursMinutesSeconds(durationMs);

					if (m_playlist.IsLooping)
						str += "/loop";

					return str;
				}
				else
					return "infinite";
			}
		}

		public bool AutoDuration 
		{
			// A ManualDurationMs of 0 stands for automatic duration.
			get { return m_playlist.ManualDurationMs == 0; }
			set
			{
				// Turning auto on writes 0 ms; turning it off writes the remembered number in the
				// current unit, e.g. 60 minutes gives 3,600,000 ms.
				if (value == true)
					updateManualDuration(0, m_manualDurationTimeUnit);
				else
					updateManualDuration(m_manualDuration, m_manualDurationTimeUnit);
				RaisePropertyChanged("AutoDuration"); 
			}
		}

		void playlist_ManualDurationMsChanged(Playlist playlist, long durationMs)
		{
			// A change from outside re-derives the number and unit. During the view model's own
			// write it only marks the document modified, so the unit the user picked is kept.
			if (!m_isUpdatingManualDuration)
				updateManualDurationFromModel();
			else
				m_mainView.HasBeenModified = true;

			RaisePropertyChanged("ManualDuration"); 
			RaisePropertyChanged("ManualDurationTimeUnit"); 
			RaisePropertyChanged("AutoDuration"); 
		}

		private void updateManualDurationFromModel()
		{
			// Returns early at 0 ms so the last manual number and unit survive while auto is on.
			if (m_playlist.ManualDurationMs == 0)
				return;

			m_manualDurationTimeUnit = findBestDurationUnitForMs(m_playlist.ManualDurationMs);
			m_manualDuration = m_playlist.ManualDurationMs / m_msPerUnit[(int)m_manualDurationTimeUnit];
		}

		private EDurationTimeUnit findBestDurationUnitForMs(long ms)
		{
			// Tries hours, then minutes, then seconds on the playlist's current ManualDurationMs
			// and picks the largest unit that divides it evenly. For 5,400,000 ms (90 minutes),
			// hours leave a remainder, so minutes are chosen and the value is 90. If no unit
			// divides evenly, it falls back to seconds, and the integer division truncates: 1,500
			// ms shows as 1.
			for (int u = 2; u >= 0; u--)
			{
				if (m_playlist.ManualDurationMs % m_msPerUnit[u] == 0)
					return (EDurationTimeUnit)u;
			}

			return EDurationTimeUnit.seconds;
		}

		public EDurationTimeUnit[] DurationTimeUnits
		{
			get { return new EDurationTimeUnit[] { EDurationTimeUnit.seconds, EDurationTimeUnit.minutes, EDurationTimeUnit.hours }; }
		}

		public long ManualDuration
		{
			get 
			{
				// While auto is on, shows the remembered number instead of 0.
				if (m_playlist.ManualDurationMs <= 0 )
					return m_manualDuration;

				// duration in units
				return m_playlist.ManualDurationMs / m_msPerUnit[(int)ManualDurationTimeUnit];
			}
			set
			{
				m_manualDuration = value;
				updateManualDuration(m_manualDuration, ManualDurationTimeUnit);
			}
		}

		private void updateManualDuration(long duration, EDurationTimeUnit unit)
		{
			m_isUpdatingManualDuration = true;
			// long times int stays long, so large hour counts do not wrap at int range.
			m_playlist.ManualDurationMs = duration * m_msPerUnit[(int)unit];
			m_isUpdatingManualDuration = false;
		}

		public EDurationTimeUnit ManualDurationTimeUnit
		{
			get { return m_manualDurationTimeUnit; }			 
			set
			{
				// Reads the number before the unit changes, so the number stays and the
				// milliseconds are rescaled: 90 minutes switched to hours becomes 90 hours,
				// 324,000,000 ms.
				long manualDuration = ManualDuration;
				m_manualDurationTimeUnit = value;
				updateManualDuration(manualDuration, m_manualDurationTimeUnit);
			}
		}

		public bool IsLooping
		{
			get { return m_playlist.IsLooping; }
			set
			{
				m_playlist.IsLooping = value;
				m_mainView.HasBeenModified = true;
			}
		}

		public void addItem(MediaSlot media)
		{
			PlaylistItem item = new PlaylistItem();
			item.Media = media;

			// Media whose source lasts longer than 15 s is set to play once with MaxPlayTimeMs 0.
			// Shorter media, or media with no Source, is limited to 15,000 ms per play.
			int maxPlayTimeMs = 15000;
			// for long media, we play it once
			if (media.Source != null && media.Source.DurationMs > maxPlayTimeMs )
			{
				item.PlayWatcher.PlayCount = 1;
				item.PlayWatcher.MaxPlayTimeMs = 0;
			}
			else
				item.PlayWatcher.MaxPlayTimeMs = maxPlayTimeMs;

			// new items take the color filter of the last item
			if (m_playlist.Items.Count > 0)
			{
				item.ColorFilter = m_playlist.Items.Last<PlaylistItem>().ColorFilter;
			}
			
			// The wrapper is created in playlist_ItemAdded, not here.
			m_playlist.addItem(item);
		}

		public void moveItem(PlaylistItemViewModel source, int oldIndex, int newIndex)
		{
			// movingDown is true when the item moves toward the front. The model places the item
			// after a neighbour taken from m_items before m_items itself is reordered.
			bool movingDown = newIndex < oldIndex;
			int destIndex = (movingDown == true) ? newIndex - 1 : newIndex;
			// Moving from 4 to 1 gives destIndex 0, after the first item. Moving from 1 to 3 gives
			// destIndex 3, after the item now at 3. A destIndex below 0 passes null, which moves
			// the item to the front.
			m_playlist.moveItemAfter(source.Model, (destIndex >= 0) ? m_items[destIndex].Model : null);
			m_items.Move(m_items.IndexOf(source), newIndex);
			
			m_mainView.HasBeenModified = true;
		}

		public void deletItem(PlaylistItemViewModel item)
		{
			m_playlist.removeItem(item.Model);
			m_items.Remove(item);
		}

		public void copyItems(List<PlaylistItemViewModel> items)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				XmlNode root = XmlHelpers.createChild(xmlDoc, "root");
				foreach (PlaylistItemViewModel item in items)
					item.Model.save(XmlHelpers.createChild(root, "item"));

				// The whole selection is stored as one XML string of the form root with one item
				// child per entry; any failure is reported through onError rather than thrown.
				Clipboard.SetData(CLIPBOARD_PLAYLIST_ITEMS, xmlDoc.OuterXml);
				m_mainView.EventHandler.onInfo(string.Format("{0} {1} copied", items.Count, ViewConstants.pluralize("item", items.Count)), "");
			}
			catch (Exception err)
			{
				m_mainView.EventHandler.onError("Error copying playlist items", err);
			}
		}

		public List<PlaylistItem> paste()
		{
			List<PlaylistItem> items = new List<PlaylistItem>();

			try
			{
				// With no items of this format on the clipboard, an empty list comes back and
				// nothing is reported.
				if (!Clipboard.ContainsData(CLIPBOARD_PLAYLIST_ITEMS))
					return items;

				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(Clipboard.GetData(CLIPBOARD_PLAYLIST_ITEMS) as string);

				XmlNode rootNode = XmlHelpers.getMandatoryChild(xmlDoc, "root");

				// Each child of root is loaded against the console's MediaManager and appended to
				// the playlist at once. If a later node fails, the items added before it stay in
				// the playlist and are returned.
				foreach (XmlNode itemNode in rootNode.ChildNodes)
				{
					PlaylistItem item = new PlaylistItem();
					item.load(itemNode, m_mainView.Console.MediaManager);

					items.Add(item);
					m_playlist.addItem(item);
				}

				m_mainView.EventHandler.onInfo(string.Format("{0} {1} pasted", items.Count, ViewConstants.pluralize("item", items.Count)), "");
			}
			catch (Exception err)
			{
				m_mainView.EventHandler.onError("Error pasting playlist items", err);
			}
			return items;
		}

		ObservableCollection<PlaylistItemViewModel> m_items = new ObservableCollection<PlaylistItemViewModel>();
		public ObservableCollection<PlaylistItemViewModel> Items { get { return m_items; } }

		public string Name
		{
			get { return (m_playlist.Name); }
			set { m_playlist.Name = value; }
		}

		public int StartTimeMs
		{
			get { return (int)m_playlist.StartTime.TotalMilliseconds; }
		}

		public string StartTimeStr
		{
			get { return ViewConstants.formatTimeHoursMinutesSeconds(StartTimeMs); }
		}

		public bool IsPlaying
		{
			get { return m_playlist.IsPlaying; }
		}

		public string PlayStatusStr
		{
			get { return ViewConstants.formatTimeHoursMinutesSeconds(m_playlist.PlayTimeMs); }
		}

		public string DaysStr
		{
			get 
			{
				string start = "";

				// Recovers the selected-day bits from the low byte of DaysOrder. With seven days,
				// Sunday is 128 and Saturday 2, so Sunday plus Saturday gives 130, all seven give
				// 254, and Monday to Friday give 124.
				long daysOrder = 255 - (DaysOrder & 255);
				if ( daysOrder == 130)
					start = "Weekend";
				else if ( daysOrder == 254)
					start = "Everyday";
				else if ( daysOrder == 124)
					start = "Workweek";
				else
				{
					string[] days = new string[] { "Su", "Mo", "Tu", "We", "Th", "Fr", "Sa" };
					int i = 0;
					// Other day sets are listed as two-letter names in ActiveDays order, e.g.
					// "MoWeFr".
					foreach (bool day in m_playlist.ActiveDays)
					{
						if (day == true)
							start += days[i];
						++i;
					}
				}

				// A date range other than the whole year, Jan 1 to Dec 31, is put before the days
				// text.
				if (m_playlist.StartMonth != 1 || m_playlist.StartDayOfMonth != 1 || m_playlist.EndMonth != 12 || m_playlist.EndDayOfMonth != 31)
				{
					if (m_playlist.StartMonth == m_playlist.EndMonth)
					{
						if (m_playlist.StartDayOfMonth == m_playlist.EndDayOfMonth)
							start = string.Format("{0}", StartDay);
						else
							start = string.Format("{0}-{1}", StartDay, EndDay) + " " + start;

						// Months is indexed from 0 while the model's months run 1 to 12. A
						// one-month range reads like "mar 5-20 MoWe", and a one-day range reads
						// "mar 5" and drops the days text.
						start = Months[m_playlist.StartMonth - 1] + " " + start;
					}
					else
					{
						// A range across months reads like "mar 5-apr 20 MoWe".
						start = string.Format("{0} {1}-{2} {3}", Months[m_playlist.StartMonth - 1], StartDay, Months[m_playlist.EndMonth - 1], EndDay) + " " + start;
					}
				}

				return start;
			}
		}

		// returns a number based on day sorting (where the first day is the days order number)
		public long DaysOrder
		{
			get
			{
				long order = 0;

				// bits are on when day is unselected
				int d =0;
				// Day d of n adds 2 to the power n-d, so the first day carries the highest bit and
				// the last day carries 2.
				foreach (bool day in m_playlist.ActiveDays)
				{
					if (day == true)
					{
						order += (int)Math.Pow(2, m_playlist.ActiveDays.Length - d);
					}
					++d;
				}

				// The low byte holds 255 minus the selected bits, so more and earlier days sort
				// lower. The start date, month times 31 plus day, is shifted above it: Monday to
				// Friday from Jan 1 gives 131 plus 32 shifted left by 8, 8,323.
				order = 255 - order;

				// add start month / day values
				order += (m_playlist.StartMonth * (1 + 30) + m_playlist.StartDayOfMonth) << 8;

				return order;
			}
		}

		public int StartHours
		{
			get { return m_playlist.StartTime.Hours; }
			// Each part setter rebuilds the whole TimeSpan from the other two current parts.
			set { m_playlist.StartTime = new TimeSpan(value, StartMinutes, StartSeconds); }
		}

		public int StartMinutes
		{
			get { return m_playlist.StartTime.Minutes; }
			set { m_playlist.StartTime = new TimeSpan(StartHours, value, StartSeconds); }
		}

		public int StartSeconds
		{
			get { return m_playlist.StartTime.Seconds; }
			set { m_playlist.StartTime = new TimeSpan(StartHours, StartMinutes, value); }
		}

		// date
		List<string> m_months = new List<string>(new string[] { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" });

		public List<string> Months { get { return m_months; } }

		public string StartMonth
		{
			get { return m_months[m_playlist.StartMonth - 1]; }
			// An unknown name makes IndexOf return -1, so the model receives month 0.
			set { m_playlist.StartMonth = m_months.IndexOf(value) + 1; }
		}

		public int StartDay
		{
			get { return m_playlist.StartDayOfMonth; }
			set { m_playlist.StartDayOfMonth = value; }
		}

		public string EndMonth
		{
			get { return m_months[m_playlist.EndMonth - 1]; }
			set { m_playlist.EndMonth = m_months.IndexOf(value) + 1; }
		}

		public int EndDay
		{
			get { return m_playlist.EndDayOfMonth; }
			set { m_playlist.EndDayOfMonth = value; }
		}

		public void resetStartEndDate()
		{
			m_playlist.resetDate();
		}

		public double IntensityLevel 
		{ 
			get { return m_playlist.IntensityLevel; }
			set { m_playlist.IntensityLevel =  value; }
		}

		public double Speed 
		{ 
			get { return m_playlist.Speed; }
			set { m_playlist.Speed = value; }
		}

		public double TransitionTime
		{
			get { return m_playlist.TransitionMs / 1000.0; }
			// Seconds are converted to whole milliseconds by truncation: 1.2345 s becomes 1234 ms.
			set { m_playlist.TransitionMs = (int)(value * 1000); }
		}

		void playlist_ActiveDaysChanged(Playlist playlist)
		{
			RaisePropertyChanged("DaysStr");
			RaisePropertyChanged("DaysOrder");
			m_mainView.HasBeenModified = true;
		}

		void playlist_DateChanged(Playlist playlist)
		{
			RaisePropertyChanged("StartMonth");
			RaisePropertyChanged("StartDay");
			RaisePropertyChanged("EndMonth");
			RaisePropertyChanged("EndDay");
			RaisePropertyChanged("EndDay");
			RaisePropertyChanged("DaysStr");
			RaisePropertyChanged("DaysOrder");
			m_mainView.HasBeenModified = true;
		}

		void playlist_IntensityLevelChanged(Playlist playlist)
		{
			RaisePropertyChanged("IntensityLevel");
			m_mainView.HasBeenModified = true;
		}

		void playlist_SpeedChanged(Playlist playlist)
		{
			RaisePropertyChanged("Speed");
			m_mainView.HasBeenModified = true;
		}

		void playlist_TransitionMsChanged(Playlist playlist)
		{
			RaisePropertyChanged("TransitionTime");
			m_mainView.HasBeenModified = true;
		}

		void playlist_IsPlayingChanged(Playlist playlist)
		{
			RaisePropertyChanged("IsPlaying");
		}

		void playlist_StartTimeChanged(Playlist playlist)
		{
			RaisePropertyChanged("StartTimeMs");
			RaisePropertyChanged("StartTimeStr");
			m_mainView.HasBeenModified = true;
		}

		void playlist_NameChanged(Playlist playlist)
		{
			RaisePropertyChanged("Name");
			m_mainView.HasBeenModified = true;
		}

		void playlist_ItemRemoved(Playlist playlist, PlaylistItem item)
		{
			// Updates to the bound ObservableCollection are sent to the UI thread through
			// DispatcherHelper, and the wrapper's handler is unhooked before removal.
			DispatcherHelper.CheckBeginInvokeOnUI(delegate()
			{
				PlaylistItemViewModel itemViewModel = m_items.FirstOrDefault(i => i.Model == item);
				if (itemViewModel != null)
				{
					itemViewModel.PropertyChanged -= PlayListItemViewModel_PropertyChanged;
					m_items.Remove(itemViewModel);
					m_mainView.HasBeenModified = true;
				}
			}
			);
			RaisePropertyChanged("IsInstructionVisible");
		}

		void playlist_ItemAdded(Playlist playlist, PlaylistItem item, int index)
		{
			PlaylistItemViewModel itemVm = new PlaylistItemViewModel(item);
			itemVm.PropertyChanged += PlayListItemViewModel_PropertyChanged;
			// Inserts at the model's index so the wrappers keep the same order as the playlist.
			m_items.Insert(index, itemVm);
			RaisePropertyChanged("IsInstructionVisible");
			m_mainView.HasBeenModified = true;
		}

		// when a property of a selected PlaylistItemViewModel changes, we update the other selected playlist items
		bool updatingSelectedPlaylistItems = false;
		/// <summary>
		/// Marks the document modified for persisted item fields. If the sender is selected, it
		/// copies PlayCount, MaxPlayTimeSeconds or the color filter to every other selected item;
		/// MediaIdStr is not copied.
		/// </summary>
		void PlayListItemViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (updatingSelectedPlaylistItems == true)
				return;

			if (e.PropertyName == "PlayCount" || e.PropertyName == "MaxPlayTimeSeconds" || e.PropertyName == "ColorFilterBrush" || e.PropertyName == "MediaIdStr")
				DispatcherHelper.CheckBeginInvokeOnUI(delegate() { m_mainView.HasBeenModified = true; });

			PlaylistItemViewModel senderItem = sender as PlaylistItemViewModel;
			if (!senderItem.IsSelected)
				return;


			// The flag makes the change notices from the copied items return at once, so they do
			// not start copying again.
			updatingSelectedPlaylistItems = true;

			foreach (PlaylistItemViewModel item in Items.Where(i => (i.IsSelected == true) && ((object)i != sender)))
			{
				if (e.PropertyName == "PlayCount") item.PlayCount = senderItem.PlayCount;
				else if (e.PropertyName == "MaxPlayTimeSeconds") item.MaxPlayTimeSeconds = senderItem.MaxPlayTimeSeconds;
				else if (e.PropertyName == "ColorFilterBrush") item.setColorFilter(senderItem.Model.ColorFilter);
			}
			updatingSelectedPlaylistItems = false;
		}
	}
}
