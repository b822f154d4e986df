/*
 * Mirrors the console's stage lists as observable view-model collections for the UI and derives
 * the visibility and instruction flags the views bind to. The constructor replays the console's
 * existing stages, then subscribes to its add, delete, lock, DMX and voxel events. Each handler
 * updates the collections through UiDispatch.CheckBeginInvokeOnUI and raises the matching
 * property-change notifications and custom events. The class also handles stage commands: delete,
 * resize, move, clipboard copy and paste, and unlocking with a password.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Threading;
using ELM.Model.ThreeD;
using ELM.View;

namespace ELM.ViewModel.Stage {
	public partial class StagesViewModel : ObservableObject {
		/// <summary>
		/// Set for the whole time a modal window opened by showDialog is up, and cleared in its
		/// finally block.
		/// </summary>
		[ObservableProperty] bool _isEditorZoneFadedOut;

		#region HasOnlyOneStageVisible

		/// <summary>
		/// Backing delegate for the explicit event below; raised whenever a stage is added, deleted
		/// or changes hidden state.
		/// </summary>
		event EventHandler? m_hasOnlyOneStageChanged;
		public event EventHandler HasOnlyOneStageChanged {
			add { m_hasOnlyOneStageChanged += value;
			}
			remove { m_hasOnlyOneStageChanged -= value;
			}
		}

		/// <summary>
		/// True only for exactly one non-hidden stage and no voxel stages; one visible stage plus
		/// one voxel stage gives false.
		/// </summary>
		public bool HasOnlyOneStageVisible
			=> (VisibleStageCount == 1) && (VoxelStageCount == 0);
		public bool AreAllStagesHidden
			=> m_stages.Count > 0 && m_stages.All(a => a.IsHidden) && (VoxelStageCount == 0);
		/// <summary>
		/// Any voxel stage makes this true: 0 visible plus 1 voxel passes the second clause, and 1
		/// visible plus 1 voxel gives 2 &gt; 1.
		/// </summary>
		public bool AreMultipleStagesVisible
			=> VisibleStageCount + VoxelStageCount > 1 || VoxelStageCount >= 1;

		#endregion
		/// <summary>
		/// Exact length a password must have in matchesStageUnlockPassword; shorter or longer input
		/// is rejected before any comparison.
		/// </summary>
		public const int UNLOCK_PASSWORD_LENGTH = 4;

		ObservableCollection<StageViewModel> m_stages = new ObservableCollection<StageViewModel>();
		public ObservableCollection<StageViewModel> Stages {
			get { return m_stages; }
		}

		ObservableCollection<Stages3DViewModel> m_stage3Ds = new ObservableCollection<Stages3DViewModel>();
		public ObservableCollection<Stages3DViewModel> Stage3Ds {
			get { return m_stage3Ds; }
		}

		public bool IsInstructionVisible {
			get { return m_stages.Count == 0; }
		}

		public bool IsLiveInstructionVisible {
			get { return m_stages.Count == 0 && VoxelStageCount == 0; }
		}

		public bool IsSequencesInstructionVisible {
			get { return m_stages.Count == 0 && VoxelStageCount == 0; }
		}

		public bool Is3DInstructionVisible {
			get { return m_stage3Ds.Count == 0; }
		}

		[ObservableProperty, NotifyPropertyChangedFor(nameof(IsStagesVisible))]
		bool _isLoading;

		public bool IsStagesVisible {
			get { return !IsLoading && !IsStagesLocked; }
		}

		public bool IsStageSelected {
			get { return m_stages.Count > 0; }
		}

		/// <summary>
		/// Reports true if this object's own flag or any single stage's flag is set, so edits made
		/// inside one stage count without touching m_hasBeenModified.
		/// </summary>
		public bool HasBeenModified {
			get
			{
				if (m_hasBeenModified) {
					return true;
				}
				foreach (StageViewModel stage in m_stages) {
					if (stage.HasBeenModified) {
						return true;
					}
				}
				return false;
			}
			set
			{
				// The write is done inside the delegate passed to the UI dispatcher, and it sets
				// or clears every stage's flag along with this one.
				UiDispatch.CheckBeginInvokeOnUI(
					delegate
					{
						m_hasBeenModified = value;
						foreach (StageViewModel stage in m_stages) {
							stage.HasBeenModified = value;
						}
					}); 
			}
		}

		private Model.Console m_console;

		private IMainView m_mainView;

		private bool m_hasBeenModified;

		/// <summary>
		/// Existing console stages are fed through console_StageAdded with their positions before
		/// the events are subscribed, so the view-model list starts in console order.
		/// </summary>
		public StagesViewModel(Model.Console console, IMainView mainView) {
			m_mainView = mainView;
			m_console = console;
			m_displayArtnetHexadecimal = mainView.DisplayArtnetHexadecimal;
			int index = 0;
			foreach (ELM.Model.Stage stage in console.Stages) {
				console_StageAdded(stage, index);
				index++;
			}
			console.StageAdded += new Model.Console.StageAddedHandler(console_StageAdded);
			console.StageDeleted += new Model.Console.StageDeletedHandler(console_StageDeleted);
			console.Stage3DAdded += new EventHandler<Stage3D>(Console_Stage3DAdded);
			console.Stage3DDeleted += new EventHandler<Stage3D>(Console_Stage3DDeleted);
			console.IsStagesLockedChanged += new Model.Console.IsStagesLockedChangedHandler(console_IsStagesLockedChanged);
			console.IsDMXOutputActiveChanged += Console_IsDMXOutputActiveChanged;
			console.VoxelStageAdded += (_, _) => fireVoxelVisibilityChanged();
			console.VoxelStageDeleted += (_, _) => fireVoxelVisibilityChanged();
		}

		public Localizer Localizer {
			get { return m_mainView.Localizer; }
		}

		#region NDI

		SubsystemStatus m_ndiOutputsStatus = new SubsystemStatus();
		public SubsystemStatus NDIOutputsStatus { get { return m_ndiOutputsStatus; } }

		public bool IsNDIOutputActive
			=> m_stages.Any(a => a.IsNDIOutputActive);

		public bool IsNDIOutputSending
			=> m_stages.Any(a => a.IsNDIOutputSending);

		#endregion
		#region DMX

		public bool IsDMXOutputActive {
			get => m_console.IsDMXOutputActive;
			set => m_console.IsDMXOutputActive = value;
		}

		private void Console_IsDMXOutputActiveChanged(object? sender, bool a) {
			UiDispatch.CheckBeginInvokeOnUI(
				() => OnPropertyChanged(nameof(IsDMXOutputActive)));
		}

		#endregion

		public Model.Console Model {
			get { return m_console; }
		}

		public void deleteStages(List<StageViewModel> stagesToDelete) {
			// The first argument is true only when more than one stage is deleted. Progress is
			// stageIndex / count * 100, so 4 stages report 0, 25, 50 and 75. Cancelling stops
			// before the next stage, and stages already deleted stay deleted.
			ViewConstants.executeNowOrInThread(
				stagesToDelete.Count > 1,
				delegate(WorkProgress progress) {
					int stageIndex = 0;
					foreach(StageViewModel stage in stagesToDelete) {
						if(progress.IsCancelled) {
							return;
						}
						progress.SubTitle = stage.Name + Localizer.T("ELM-Deleting stage");
						progress.Percent = (int) ((double) stageIndex / stagesToDelete.Count * 100);
						Model.deleteStage(stage.Model);
						stageIndex++;
					}
				});
		}

		/// <summary>
		/// Any exception from the firewall query is reported as false.
		/// </summary>
		public bool IsFirewallEnabled {
			get {
				try {
					return FirewallHelpers.isFirewallEnabled();
				} catch {
					return false;
				}
			}
		}

		public void stop() {
			foreach(StageViewModel stage in m_stages) {
				stage.stop();
			}
		}

		/// <summary>
		/// The console raises StageAdded, and the view model built by that handler is looked up by
		/// model reference. If it is found, it becomes the current stage.
		/// </summary>
		public StageViewModel addStage(ELM.Model.Stage stage) {
			Model.addStage(stage);
			StageViewModel? stageVM = m_stages.FirstOrDefault(a => a.Model == stage);
			if(stageVM != null) {
				m_mainView.CurStage = stageVM;
			}
			return stageVM;
		}

		public Stages3DViewModel addStage3D(Stage3D stage) {
			Model.addStage3D(stage);
			return m_stage3Ds.FirstOrDefault(a => a.Model == stage);
		}

		private void console_IsStagesLockedChanged(bool locked) {
			OnPropertyChanged(nameof(IsStagesLocked));
			OnPropertyChanged(nameof(IsStagesVisible));
		}

		public bool IsStagesLocked {
			get { return m_console.IsStagesLocked; }
			set { m_console.IsStagesLocked = value; }
		}

		/// <summary>
		/// ShowDialog returns a nullable bool, so a null or false result both give false.
		/// </summary>
		public bool showDialog(Window window) {
			IsEditorZoneFadedOut = true;
			try {
				window.Owner = System.Windows.Application.Current.MainWindow;
				bool ret = window.ShowDialog() == true;
				return ret;
			} finally {
				IsEditorZoneFadedOut = false;
			}
		}

		bool m_displayArtnetHexadecimal = true;

		public bool DisplayArtnetHexadecimal {
			get { return m_displayArtnetHexadecimal; }
			set{
				if (m_displayArtnetHexadecimal != value) {
					m_displayArtnetHexadecimal = value;
					foreach (var stage in m_stages) {
						stage.DisplayArtnetHexadecimal = m_displayArtnetHexadecimal;
					}
				}
			}
		}

		public const string CLIPBOARD_STAGE_CONTENT_TAG = "LJLM_STAGE_CONTENT";
		/// <summary>
		/// A match needs a non-null password of exactly four characters that ends either id,
		/// ignoring case. A null id is skipped, so one readable id is enough.
		/// </summary>
		public static bool matchesStageUnlockPassword(string? password,
			string? machineId, string? legacyHardwareId) {
			if (password == null || password.Length != UNLOCK_PASSWORD_LENGTH) {
				return false;
			}
			return (machineId != null
				&& machineId.EndsWith(password, StringComparison.OrdinalIgnoreCase))
				|| (legacyHardwareId != null
				&& legacyHardwareId.EndsWith(password, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// On a mismatch, nothing changes and false is returned. On success, the console lock is
		/// cleared and an info message is shown.
		/// </summary>
		public bool tryUnlockStages(string? password) {
			if (matchesStageUnlockPassword(password,
				m_mainView.LicenceManager.MachineId,
				m_mainView.LicenceManager.SystemInfo.UniqueID2)) {
				IsStagesLocked = false;
				m_mainView.EventHandler.onImportantInfo(
					Localizer.T("Stages unlocked"),
					Localizer.T("Stages unlocked Message"));
				return true;
			}
			return false;
		}

		int VisibleStageCount => m_stages.Count(a => !a.IsHidden);
		int VoxelStageCount => m_console.VoxelStages.Count();

		#region StagesVisibilityChanged

		event EventHandler? m_areAllStagesVisibleChanged;
		public event EventHandler StagesVisibilityChanged {
			add { m_areAllStagesVisibleChanged += value;
			}
			remove { m_areAllStagesVisibleChanged -= value;
			}
		}

		/// <summary>
		/// Every stage whose model ID is not in the array is marked temporarily hidden; an empty
		/// array hides them all.
		/// </summary>
		public void setTemporaryVisibleStages(string[] visibleStageIds) {
			foreach(var stage in this.Stages) {
				stage.IsTemporaryHidden = !visibleStageIds.Contains(stage.Model.ID);
			}
			fireStageHiddenEvents();
		}

		public void clearTemporaryVisibleFilter() {
			foreach(var stage in this.Stages) {
				stage.IsTemporaryHidden = false;
			}
			fireStageHiddenEvents();
		}

		#endregion

		/// <summary>
		/// If the size is unchanged, the existing model is returned and nothing is replaced.
		/// Otherwise a resized copy replaces the old model in the console. Any failure is rethrown
		/// with the stage name attached.
		/// </summary>
		public ELM.Model.Stage resizeStage(StageViewModel stage, int width,
			int height, ELM.Model.Stage.EScaleMode scaleMode) {
			try {
				if (width != stage.Width || height != stage.Height) {
					ELM.Model.Stage stageNew = ELM.Model.Stage.resize(stage.Model,
						width, height, scaleMode);
					Model.replaceStage(stage.Model,
						stageNew);
					return stageNew;
				} else {
					return stage.Model;
				}
			} catch (Exception exc) {
				throw new Exception("cannot resize stage "+ stage.Name, exc);
			}
		}

		/// <summary>
		/// The stage is saved under a "stage" element, and its outer XML is stored under the custom
		/// clipboard format, which getStageCopiedData and pasteStage read back.
		/// </summary>
		public void copyStageToClipboard(StageViewModel stage) {
			XmlNode xmlStage = new XmlDocument().createChild("stage");
			stage.Model.save(xmlStage, "");
			System.Windows.Forms.Clipboard.SetData(CLIPBOARD_STAGE_CONTENT_TAG,
				xmlStage.OuterXml);
		}

		/// <returns>if content corresponds to serialized stage, returns a xml-formated string. Returns null  otherwise.</returns>
		public string? getStageCopiedData() {
			return System.Windows.Forms.Clipboard.GetData(CLIPBOARD_STAGE_CONTENT_TAG) as string;
		}

		/// <summary>
		/// A fresh stage is loaded from the same XML for each target. It keeps the target's name,
		/// merge mode, hidden, locked and NDI flags, then replaces the target model. Null XML does
		/// nothing, and cancelling leaves earlier replacements in place.
		/// </summary>
		public void pasteStage(string? xml, IReadOnlyList<StageViewModel> stages,
			WorkProgress progress) {
			if (xml == null) {
				return;
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlNode xmlStage = doc.getMandatoryChild("stage");
			int stageIndex = 0;
			foreach (StageViewModel stageViewModel in stages) {
				if (progress.IsCancelled) {
					return;
				}
				progress.Percent = (int) ((double) stageIndex / stages.Count * 100);
				progress.SubTitle = stageViewModel.Name + "ELM-Replacing stage";
				ELM.Model.Stage stage = ELM.Model.Stage.load(xmlStage, -1, -1, ELM.Model.Stage.EScaleMode.none,
					m_console.MediaManager, true, "", null);
				stage.Name = stageViewModel.Name;
				stage.MergeMode = (StageMerger.EMergeMode) stageViewModel.MergeMode;
				stage.IsHidden = stageViewModel.IsHidden;
				stage.IsLocked = stageViewModel.IsLocked;
				stage.SendOutputViaNDI = stageViewModel.SendOutputViaNDI;
				Model.replaceStage(stageViewModel.Model, stage);
				stageIndex++;
			}
		}

		/// <summary>
		/// The console is reordered first, then the local list. For [A,B,C,D], moving D after A
		/// turns index 0 into 1, giving [A,D,B,C]. Moving A after C keeps index 2, giving
		/// [B,C,A,D]. A null target moves the stage to the front.
		/// </summary>
		public void moveStageAfter(StageViewModel stage, StageViewModel? target) {
			m_hasBeenModified = true;
			m_console.moveStageAfter(stage.Model, target?.Model);
			int sourceIndex = m_stages.IndexOf(stage);
			int destinationIndex = 0;
			if (target != null) {
				destinationIndex = m_stages.IndexOf(target);
				if (destinationIndex < sourceIndex) {
					destinationIndex++;
				}
			}
			m_stages.Move(sourceIndex, destinationIndex);
		}

		public void moveStage3DAfter(Stages3DViewModel stage, Stages3DViewModel? target) {
			m_hasBeenModified = true;
			m_console.moveStage3DAfter(stage.Model, target?.Model);
			int sourceIndex = m_stage3Ds.IndexOf(stage);
			int destinationIndex = 0;
			if (target != null) {
				destinationIndex = m_stage3Ds.IndexOf(target);
				if (destinationIndex < sourceIndex) {
					destinationIndex++;
				}
			}
			m_stage3Ds.Move(sourceIndex, destinationIndex);
		}

		/// <summary>
		/// The view model is removed from the collection before Cleanup runs on it.
		/// </summary>
		void Console_Stage3DDeleted(object? sender, Stage3D stage) {
			UiDispatch.CheckBeginInvokeOnUI(
				delegate {
					m_hasBeenModified = true;
					Stages3DViewModel? findStage = m_stage3Ds.FirstOrDefault(a => a.Model == stage);
					if (findStage != null) {
						m_stage3Ds.Remove(findStage);
						findStage.Cleanup();
					}
					OnPropertyChanged(nameof(Is3DInstructionVisible));
				});
		}

		void Console_Stage3DAdded(object? sender, Stage3D stage) {
			UiDispatch.CheckBeginInvokeOnUI(
				delegate {
					Stages3DViewModel stage3DVM = new(stage, this, m_mainView);
					m_hasBeenModified = true;
					m_stage3Ds.Add(stage3DVM);
					OnPropertyChanged(nameof(Is3DInstructionVisible));
				});
		}

		/// <summary>
		/// Managed stages get no view model. The console index counts managed stages, so it is
		/// mapped by counting the unmanaged ones before it. For console [M, X, Y] with only M
		/// managed, Y at index 2 goes to position 1. The console list is read inside the delegate,
		/// and the position is clamped so Insert stays within range.
		/// </summary>
		void console_StageAdded(ELM.Model.Stage stage, int index) {
			if (stage.IsManaged) {
				return;
			}
			UiDispatch.CheckBeginInvokeOnUI(
				delegate {
					StageViewModel stageVM = new StageViewModel(stage, m_mainView);
					m_hasBeenModified = true;
					int viewModelIndex = 0;
					IReadOnlyList<ELM.Model.Stage> stages = m_console.Stages;
					for (int stageIndex = 0, s = Math.Min(index, stages.Count); stageIndex < s; stageIndex++) {
						if (!stages[stageIndex].IsManaged) {
							viewModelIndex++;
						}
					}
					viewModelIndex = Math.Min(viewModelIndex, m_stages.Count);
					m_stages.Insert(viewModelIndex, stageVM);
					// The first stage in an empty list becomes the current stage.
					if (m_stages.Count == 1) {
						m_mainView.CurStage = stageVM;
					}
					// Subscribed on the model so hiding a stage refreshes the aggregate flags;
					// console_StageDeleted removes this subscription.
					stage.IsHiddenChanged += Stage_IsHiddenChanged;
					OnPropertyChanged("Stages");
					OnPropertyChanged("IsInstructionVisible");
					OnPropertyChanged("IsLiveInstructionVisible");
					OnPropertyChanged("IsSequencesInstructionVisible");
					OnPropertyChanged("AreMultipleStagesVisible");
					OnPropertyChanged("HasOnlyOneStageVisible");
					OnPropertyChanged("AreAllStagesHidden");
					m_hasOnlyOneStageChanged?.Invoke(this, EventArgs.Empty);
				});
		}

		private void Stage_IsHiddenChanged(object? sender, bool a) {
			fireStageHiddenEvents();
		}

		/// <summary>
		/// Raises both custom events along with the three derived-visibility notifications, so any
		/// change in hidden state or temporary filters reaches every listener.
		/// </summary>
		private void fireStageHiddenEvents() {
			OnPropertyChanged(nameof(AreAllStagesHidden));
			OnPropertyChanged(nameof(AreMultipleStagesVisible));
			OnPropertyChanged(nameof(HasOnlyOneStageVisible));
			m_hasOnlyOneStageChanged?.Invoke(this, EventArgs.Empty);
			m_areAllStagesVisibleChanged?.Invoke(this, EventArgs.Empty);
		}
		/// <summary>
		/// The voxel count feeds every visibility and instruction flag, so adding or deleting a
		/// voxel stage refreshes them all on the UI thread.
		/// </summary>
		private void fireVoxelVisibilityChanged() {
			UiDispatch.CheckBeginInvokeOnUI(
				delegate {
					OnPropertyChanged(nameof(AreMultipleStagesVisible));
					OnPropertyChanged(nameof(HasOnlyOneStageVisible));
					OnPropertyChanged(nameof(IsLiveInstructionVisible));
					OnPropertyChanged(nameof(IsSequencesInstructionVisible));
					fireStageHiddenEvents();
				});
		}

		/// <summary>
		/// The view model is matched by model reference. When one is found, its hidden-state
		/// handler is detached and Cleanup runs. The notifications are raised even when no match
		/// exists.
		/// </summary>
		void console_StageDeleted(ELM.Model.Stage stage) {
			UiDispatch.CheckBeginInvokeOnUI(
				delegate {
					m_hasBeenModified = true;
					StageViewModel? findStageVM = m_stages.FirstOrDefault(a => a.Model == stage);
					if (findStageVM != null) {
						m_stages.Remove(findStageVM);
						findStageVM.Model.IsHiddenChanged -= Stage_IsHiddenChanged;
						findStageVM.Cleanup();
					}
					OnPropertyChanged("Stages");
					OnPropertyChanged("IsInstructionVisible");
					OnPropertyChanged("IsLiveInstructionVisible");
					OnPropertyChanged("IsSequencesInstructionVisible");
					OnPropertyChanged("AreMultipleStagesVisible");
					OnPropertyChanged("HasOnlyOneStageVisible");
					OnPropertyChanged("AreAllStagesHidden");
					m_hasOnlyOneStageChanged?.Invoke(this, EventArgs.Empty);
				});
		}

		/// <summary>
		/// Initial separator position of 360 pixels for the stage editor strip list.
		/// </summary>
		[ObservableProperty]
		GridLength _stageEditorStripListSeparatorPosition = new GridLength(360);
	}
}
