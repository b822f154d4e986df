/*
 * Mirrors the console's stages as an ObservableCollection of StageViewModel for the UI. It first
 * builds entries from console.Stages, then follows the console's StageAdded, StageDeleted and
 * IsStagesLockedChanged events. Each stage view model's delete, duplicate and resize requests come
 * back here, where modal dialogs gather input and the change is applied through the console model.
 * Collection edits go through the UI dispatcher, and the editor fade flag stays raised for as long
 * as a dialog is open. It also tracks unsaved changes across itself and its stages, and handles
 * unlocking the stages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight.Threading;
using TalmeZa.Model;
using Winforms = System.Windows.Forms;
using TalmeZa.View;
using System.Windows;
using TalmeZa.ViewModel.Stage;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;


namespace TalmeZa.ViewModel.Stage
{
    public class StagesViewModel : ViewModelBase
    {
        #region private members
        bool m_isEditorZoneFadedOut = false;

        public bool IsEditorZoneFadedOut
        {
            get
            {
                return m_isEditorZoneFadedOut;
            }
            set
            {
                if (IsEditorZoneFadedOut == value)
                    return;

                m_isEditorZoneFadedOut = value;
                RaisePropertyChanged("IsEditorZoneFadedOut");
            }
        }

        /// <summary>
        /// Fades the editor zone, shows the window modally over the application's main window and
        /// returns its result. The finally block clears the fade even when the dialog throws, so
        /// the editor is never left faded.
        /// </summary>
        public bool showDialog(System.Windows.Window window)
        {
            IsEditorZoneFadedOut = true;
            try
            {
                window.Owner = System.Windows.Application.Current.MainWindow;
                bool res =  (bool) window.ShowDialog();
                return res;
            }
            finally
            {
                IsEditorZoneFadedOut = false;
            }
        }
        #endregion

        #region public methods
        private Model.Console m_console;
        private IMainView m_mainView;
        /// <summary>
        /// Existing stages are replayed through console_StageAdded with indexes 0, 1, 2… before the
        /// events are subscribed, so each is inserted in console order.
        /// </summary>
        public StagesViewModel(Model.Console console, IMainView mainView)
        {
            m_mainView = mainView;
            m_console = console;
            // At this point m_stages is still empty, so only the stored flag changes.
            DisplayArtnetHexadecimal = mainView.DisplayArtnetHexadecimal;
            var index = 0;
            foreach (var stage in console.Stages)
            {
                console_StageAdded(stage, index);
                index++;
            }

            console.StageAdded += new Model.Console.StageAddedHandler(console_StageAdded);
            console.StageDeleted += new Model.Console.StageDeletedHandler(console_StageDeleted);
            console.IsStagesLockedChanged += new Model.Console.IsStagesLockedChangedHandler(console_IsStagesLockedChanged);
        }

        public Model.Console Model
        {
            get
            {
                return m_console;
            }
        }

        /// <summary>
        /// Both properties are raised because IsStagesUnLocked is derived from IsStagesLocked.
        /// </summary>
        void console_IsStagesLockedChanged(bool locked)
        {
            RaisePropertyChanged("IsStagesLocked");
            RaisePropertyChanged("IsStagesUnLocked");
        }

        public bool IsStagesLocked
        {
            get
            {
                return m_console.IsStagesLocked;
            }
            set
            {
                // No notification is raised here. Bindings update when the console raises
                // IsStagesLockedChanged.
                m_console.IsStagesLocked = value;
            }
        }

        public bool IsStagesUnLocked
        {
            get
            {
                return !IsStagesLocked;
            }
        }

        private bool m_displayArtnetHexadecimal = true;
        /// <summary>
        /// The setter copies the value to every current stage but raises no PropertyChanged of its
        /// own.
        /// </summary>
        public bool DisplayArtnetHexadecimal
        {
            get
            {
                return m_displayArtnetHexadecimal;
            }
            set
            {
                if (m_displayArtnetHexadecimal == value)
                    return;
                m_displayArtnetHexadecimal = value;
                foreach (var stage in m_stages)
                {
                    stage.DisplayArtnetHexadecimal = m_displayArtnetHexadecimal;
                }
            }
        }

        /// <summary>
        /// Unlocking requires exactly four characters that match the end of the licence UniqueID2.
        /// For example, an ID ending in 7A3F accepts only "7A3F". A mismatch leaves the lock state
        /// unchanged.
        /// </summary>
        public bool tryUnlockStages(string password)
        {
            if (password.Length == 4 && m_mainView.LicenceManager.SystemInfo.UniqueID2.EndsWith(password))
            {
                IsStagesLocked = false;
                return true;
            }
            return false;
        }
        #endregion

        private ObservableCollection<StageViewModel> m_stages = new ObservableCollection<StageViewModel>();
        public ObservableCollection<StageViewModel> Stages
        {
            get
            {
                return m_stages;
            }
        }

        #region IsInstructionVisible/IsStageSelected
        /// <summary>
        /// This is the exact opposite of IsStageSelected. Both are re-notified by the add and
        /// delete handlers.
        /// </summary>
        public bool IsInstructionVisible
        {
            get
            {
                return (m_stages.Count == 0);
            }
        }

        public bool IsStageSelected
        {
            get
            {
                return m_stages.Count > 0;
            }
        }
        #endregion

        /// <summary>
        /// The getter is true if this object or any stage is modified. The setter pushes the value
        /// to all stages, so assigning false clears the whole tree.
        /// </summary>
        public bool HasBeenModified
        {
            get
            {
                return m_hasBeenModified || m_stages.Any(s => s.HasBeenModified);
            }

            set
            {
                m_hasBeenModified = value;
                foreach (var stage in m_stages)
                {
                    stage.HasBeenModified = value;
                }
            }
        }
        private bool m_hasBeenModified = false;

        /// <summary>
        /// The console is reordered first, then the collection is moved to match. A null target
        /// moves the stage to the front (index 0). When the target comes before the stage, one is
        /// added so the stage lands after it. For example, with [A,B,C,D], moving D after A gives
        /// from=3 and to=0+1, so the result is [A,D,B,C]. Moving A after C gives from=0 and to=2,
        /// so the result is [B,C,A,D].
        /// </summary>
        public void moveStageAfter(StageViewModel stage, StageViewModel target)
        {
            m_hasBeenModified = true;
            m_console.moveStageAfter(stage.Model, target == null ? null : target.Model);
            var fromIndex = m_stages.IndexOf(stage);
            var toIndex = 0;
            if (target != null)
            {
                toIndex = m_stages.IndexOf(target);
                if (toIndex < fromIndex)
                    toIndex++;
            }
            m_stages.Move(fromIndex, toIndex);
        }

        #region private methods
        /// <summary>
        /// CheckBeginInvokeOnUI runs the insertion at once on the UI thread and queues it
        /// otherwise. The new view model's delete, duplicate and resize requests are wired back to
        /// this class.
        /// </summary>
        private void console_StageAdded(Model.Stage stage, int index)
        {
            // add the new Stage Viewmodel in the UI thread, although this could be called on another thread
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                var viewModel = new StageViewModel(stage, m_mainView);
                viewModel.AskForDelete += new StageViewModel.AskForDeleteHandler(viewModel_AskForDelete);
                viewModel.AskForDuplicate += new StageViewModel.AskForDuplicateHandler(viewModel_AskForDuplicate);
                viewModel.AskForResize += new StageViewModel.AskForResizeHandler(viewModel_AskForResize);

                m_hasBeenModified = true;
                m_stages.Insert(index, viewModel);
                RaisePropertyChanged("IsInstructionVisible");
                RaisePropertyChanged("IsStageSelected");
            });
        }

        /// <summary>
        /// A cancelled dialog returns without changes. The stage is replaced only when the width or
        /// height actually changed. Any exception is reported through onError instead of
        /// propagating.
        /// </summary>
        void viewModel_AskForResize(StageViewModel stage)
        {
            try
            {
                var resizeWindow = new ResizeGridWindow();
                resizeWindow.Title = "Resize Stage";
                resizeWindow.GridWidth = stage.Width;
                resizeWindow.GridHeight = stage.Height;
                if (!showDialog(resizeWindow))
                    return;
                if (resizeWindow.GridWidth != stage.Width || resizeWindow.GridHeight != stage.Height)
                {
                    Model.replaceStage(stage.Model, TalmeZa.Model.Stage.resize(stage.Model, resizeWindow.GridWidth, resizeWindow.GridHeight));
                }
            }
            catch(Exception exception)
            {
                m_mainView.EventHandler.onError("Error resizing stage", exception);
            }
        }

        /// <summary>
        /// The dialog is pre-filled with the source's size, merge mode and a name made unique
        /// against the current stage names.
        /// </summary>
        void viewModel_AskForDuplicate(StageViewModel stage)
        {
            try
            {
                var newStageWindow = new NewStageWindow();
                newStageWindow.Title = "Duplicate Stage";
                newStageWindow.ShowDuplicateOptions = true;
                newStageWindow.MergeMode = stage.MergeMode;

                newStageWindow.StageWidth = stage.Width;
                newStageWindow.StageHeight = stage.Height;


                String proposedName;
                int proposedNameIndex;
                proposedName = ViewConstants.findUniqueItemName(stage.Name, Stages.Select(s => s.Name), out proposedNameIndex);

                newStageWindow.StageName = proposedName;

                if (!showDialog(newStageWindow))
                    return;

                // The copy is built with Stage.resize from the source model at the size chosen in
                // the dialog, then renamed.
                var newStage = TalmeZa.Model.Stage.resize(stage.Model, newStageWindow.StageWidth, newStageWindow.StageHeight);
                newStage.Name = newStageWindow.StageName;
                newStage.MergeMode = newStageWindow.MergeMode;

                if (!newStageWindow.DuplicateSchedules)
                {
                    // The playlists are copied with ToList before being deleted one by one, so the
                    // scheduler's collection is not enumerated while it changes.
                    newStage.Scheduler.Playlists.ToList().ForEach(p => newStage.Scheduler.deletePlaylist(p));
                }

                Model.addStage(newStage);
            }
            catch (Exception exception)
            {
                m_mainView.EventHandler.onError("Error duplicating stage", exception);
            }
        }

        /// <summary>
        /// This is async void, so the try block is what keeps errors from the awaited confirmation
        /// or the deletion from escaping. The stage is deleted only after the user confirms.
        /// </summary>
        async void viewModel_AskForDelete(StageViewModel stage)
        {
            try
            {
                var shallDelete = await m_mainView.showConfirmMessage(
                     "Delete " + stage.Name,
                     "Do you really want to delete " + stage.Name + "?",
                     "Delete");
                if (shallDelete)
                {
                    this.Model.deleteStage(stage.Model);
                }
            }
            catch (Exception exception)
            {
                m_mainView.EventHandler.onError("Error deleting stage", exception);
            }
        }

        private void console_StageDeleted(Model.Stage stage)
        {
            // remove the Stage Viewmodel in the UI thread, although this could be called on another thread
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                   {
                       m_hasBeenModified = true;
                       // Matches by model reference. If no entry matches, Remove receives null and
                       // nothing is removed.
                       m_stages.Remove(m_stages.FirstOrDefault(s => s.Model == stage));
                       RaisePropertyChanged("IsInstructionVisible");
                       RaisePropertyChanged("IsStageSelected");
                   });
        }
        #endregion
    }
}
