/*
 * Mirrors a stage's playlist model as an observable list of PlaylistViewModel for binding, and
 * offers copy, paste, play, stop and the scheduler's on/off flag. Adding and deleting go through
 * the model, whose PlaylistAdded and PlaylistDeleted events update the list and mark the main view
 * as modified. Deletions are applied on the UI thread through DispatcherHelper, while additions
 * are applied on whatever thread raises the event. Copy and paste exchange playlists as an XML
 * string on the clipboard under the custom format name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Model.Scheduler;
using TalmeZa.View;
using TalmeZa.Model;
using System.Windows;
using System.Xml;

namespace TalmeZa.ViewModel.Scheduler
{
    public class StagePlaylistsViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        /// <summary>
        /// The clipboard format name shared by copyItems and paste, so only data written by
        /// copyItems is recognised.
        /// </summary>
        public const String CLIPBOARD_PLAYLISTS = "lighjams-led-playlists";

        private Model.Scheduler.StagePlaylists m_stagePlaylists;
        private ObservableCollection<PlaylistViewModel> m_playlists = new ObservableCollection<PlaylistViewModel>();
        private IMainView m_mainView;

        public StagePlaylistsViewModel(Model.Scheduler.StagePlaylists stagePlaylists, IMainView mainView)
        {
            m_mainView = mainView;
            m_stagePlaylists = stagePlaylists;
            stagePlaylists.PlaylistAdded += playlists_PlaylistAdded;
            stagePlaylists.PlaylistDeleted += playlists_PlaylistDeleted;
            stagePlaylists.StopDuringDaylightChanged += new TalmeZa.Model.Scheduler.StagePlaylists.StopDuringDaylightChangedHandler(stagePlaylists_StopDuringDaylightChanged);

            foreach (Model.Scheduler.Playlist playlist1 in stagePlaylists.Playlists)
            {
                m_playlists.Add(new PlaylistViewModel(playlist1, mainView));
            }
        }

        public IMainView MainView
        {
            get
            {
                return m_mainView;
            }
        }

        public void copyItems(List<PlaylistViewModel> items)
        {
            try
            {
                // Builds a root element holding one item element per playlist, filled by the
                // playlist's own save. Any failure is reported through onError and is never thrown
                // to the caller.
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.createChild("root");
                foreach (PlaylistViewModel item in items)
                {
                    item.Model.save(node.createChild("item"));
                }
                Clipboard.SetData(CLIPBOARD_PLAYLISTS, doc.OuterXml);
                m_mainView.EventHandler.onInfo(String.Format("{0} {1} copied", items.Count, ViewConstants.pluralize("playlist", items.Count)), "");
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Error copying playlists", e);
            }
        }

        public List<Playlist> paste()
        {
            List<Playlist> res = new List<Playlist>();
            try
            {
                // Returns an empty list when the clipboard holds no data in this format.
                if (!Clipboard.ContainsData(CLIPBOARD_PLAYLISTS))
                {
                    return res;
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Clipboard.GetData(CLIPBOARD_PLAYLISTS) as String);
                foreach (XmlNode child in doc.getMandatoryChild("root").ChildNodes)
                {
                    // Each pasted entry is first added to the model under a placeholder name,
                    // which raises PlaylistAdded, and is then overwritten by load from the XML
                    // element.
                    Playlist playlist = addPlaylist("new");
                    playlist.load(child, m_mainView.Console.MediaManager);

                    int number;
                    // The loaded name is made unique against the names currently listed; the
                    // number found by findUniqueItemName isn't used.
                    playlist.Name = ViewConstants.findUniqueItemName(playlist.Name, m_playlists.Select(p => p.Name), out number);

                    res.Add(playlist);
                }

                // After a failure partway through, the playlists already added stay in the model
                // and are still returned.
                m_mainView.EventHandler.onInfo(String.Format("{0} {1} pasted", res.Count, ViewConstants.pluralize("playlist", res.Count)), "");
            }
            catch (Exception e)
            {
                m_mainView.EventHandler.onError("Error pasting playlists", e);
            }
            return res;
        }

        public void refresh()
        {
            foreach (PlaylistViewModel playlist in Playlists)
            {
                playlist.refresh();
            }
        }

        public void play(PlaylistViewModel item)
        {
            m_stagePlaylists.CurPlaylist = item.Model;
        }

        public void stop()
        {
            m_stagePlaylists.CurPlaylist = null;
        }

        public ObservableCollection<PlaylistViewModel> Playlists
        {
            get
            {
                return m_playlists;
            }
        }

        public PlaylistViewModel CurPlaylist
        {
            get
            {
                // Null when no playlist reports IsPlaying.
                return m_playlists.FirstOrDefault(p => p.IsPlaying);
            }
        }

        public Playlist addPlaylist(String name)
        {
            Playlist entry = new Playlist();
            entry.Name = name;
            m_stagePlaylists.addPlaylist(entry);
            // Raised after the model add, whose event handler puts the new item into the list.
            RaisePropertyChanged("IsInstructionVisible");
            return entry;
        }

        public void deletePlaylist(PlaylistViewModel playlist)
        {
            m_stagePlaylists.deletePlaylist(playlist.Model);
            RaisePropertyChanged("IsInstructionVisible");
        }

        public bool IsInstructionVisible
        {
            get
            {
                return m_playlists.Count == 0;
            }
        }

        public bool StopDuringDaylight
        {
            get
            {
                return m_stagePlaylists.StopDuringDaylight;
            }
            set
            {
                m_stagePlaylists.StopDuringDaylight = value;
            }
        }

        public bool IsSchedulerActive
        {
            get
            {
                return m_mainView.Console.IsSchedulerActive;
            }
            set
            {
                if (value == m_mainView.Console.IsSchedulerActive)
                {
                    return;
                }
                m_mainView.Console.IsSchedulerActive = value;
                RaisePropertyChanged("IsSchedulerActive");
                RaisePropertyChanged("IsSchedulerInactive");
            }
        }

        /// <summary>
        /// The inverse of IsSchedulerActive; its setter goes through IsSchedulerActive, so both
        /// notifications are raised once and the console is written only on a real change.
        /// </summary>
        public bool IsSchedulerInactive
        {
            get
            {
                return !IsSchedulerActive;
            }
            set
            {
                if (value == IsSchedulerInactive)
                {
                    return;
                }
                IsSchedulerActive = !value;
            }
        }

        private void stagePlaylists_StopDuringDaylightChanged(StagePlaylists p)
        {
            RaisePropertyChanged("StopDuringDaylight");
            // A daylight setting change counts as an unsaved edit of the document.
            m_mainView.HasBeenModified = true;
        }

        private void playlists_PlaylistDeleted(Model.Scheduler.StagePlaylists s, Playlist playlist)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(
            delegate ()
            {
                // If the playlist isn't listed, Remove(null) returns false, but the view is still
                // marked as modified.
                m_playlists.Remove(m_playlists.FirstOrDefault(i => i.Model == playlist));
                m_mainView.HasBeenModified = true;
            });

        }

        private void playlists_PlaylistAdded(Model.Scheduler.StagePlaylists s, Playlist playlist)
        {
            m_playlists.Add(new PlaylistViewModel(playlist, m_mainView));
            m_mainView.HasBeenModified = true;
        }
    }
}
