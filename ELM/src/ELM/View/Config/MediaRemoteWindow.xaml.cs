/*
 * Shows one grid row for each remotely controllable parameter of every media slot's source, and
 * lets the user turn DMX control on or off and set each row's start address, resolution and scale.
 * The constructor builds ParamViewModel rows from the MediaManager's slots and subscribes to slot
 * source changes and DMX input mode changes; the Closing handler removes these subscriptions. An
 * edit on one selected row is copied to the other selected rows by ParamViewModel_PropertyChanged,
 * and m_updatingSelectedParamItems stops those copies from triggering further copying. After any
 * change that moves channels, every row's AddressError is recomputed from range and overlap
 * checks. Each row writes through to a DMXRemoteParameterEvaluator, keeping a 1-based address
 * where the evaluator's is 0-based.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Input;
using ELM.Model.Media;
using ELM.Model.Threading;
using MahApps.Metro.Controls;
using ELM.Model.Binding;
using System.Windows.Media;


namespace ELM.View.Config
{
  /// <summary>
  /// Interaction logic for MediaRemoteWindow.xaml
  /// </summary>
  public partial class MediaRemoteWindow : MahApps.Metro.Controls.MetroWindow
  {
    /// <summary>
    /// Holds every row, including rows hidden by the filter, so address conflict checks also see
    /// rows that are not currently shown.
    /// </summary>
    private ObservableCollection<ParamViewModel> m_params = new ObservableCollection<ParamViewModel>();
    /// <summary>
    /// The bulk buttons set this flag themselves, and ParamViewModel_PropertyChanged clears it when
    /// it finishes.
    /// </summary>
    private bool m_updatingSelectedParamItems; // Prevent mutual recursion when updating settings for several selected parameters
    private IMainView m_mainView;
    private MediaManager m_mediaManager;
    private DataGridSort m_dataGridSort;

    public MediaRemoteWindow(MediaManager mediaManager, IMainView mainView)
    {
      InitializeComponent();

      this.Owner = Application.Current.MainWindow;

      m_mediaManager = mediaManager;
      m_mainView = mainView;
      assignAddressesBtn.Click += AssignAddressesBtn_Click;
      offsetBtn.Click += OffsetBtn_Click;
      filterBox.FilterChanged += FilterBox_FilterChanged;

      foreach (MediaSlot slot in mediaManager.Slots)
      {
        // Each slot gets this subscription, and MediaRemoteWindow_Closing removes it from every
        // slot.
        slot.SourceChange += Slot_SourceChange;
        addViewModelsForSlot(slot);
      }
      // Runs only after rows for all slots exist, because each row's conflict check compares it
      // against every other row.
      updateAllAddressErrors();
      mediaList.ItemsSource = m_params;
      mediaList.SelectionChanged += MediaList_SelectionChanged;

      m_dataGridSort = new DataGridSort(this.mediaList, 1);
      m_dataGridSort.setSecondSortOrderColumn(1, 7);
      m_dataGridSort.setSecondSortOrderColumn(2, 1);
      m_dataGridSort.setSecondSortOrderColumn(3, 0);
      m_dataGridSort.setThirdSortOrderColumn(3, 1);
      m_dataGridSort.setSecondSortOrderColumn(0, 1);
      m_dataGridSort.setThirdSortOrderColumn(0, 7);

      m_dataGridSort.restore(this.mediaList);

      this.Closing += MediaRemoteWindow_Closing;
      // This handler is removed again in MediaRemoteWindow_Closing.
      m_mainView.Console.InputManager.DMXInputModeChange += InputManager_DMXInputModeChange;
      Dispatcher.BeginInvoke(() => mediaList.Focus()); // Delay so window renders before stealing focus
    }

    private void SaveExecuted(object sender, RoutedEventArgs e)
    {
      m_mainView.save();
    }

    private void InvertSelectionExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      // Items enumerates only rows that pass the filter, so hidden rows are never added to the
      // selection by inverting.
      var selectedParams = new List<ParamViewModel>(Enumerable.Cast<ParamViewModel>(mediaList.Items)
                                                    .Except(Enumerable.Cast<ParamViewModel>(mediaList.SelectedItems)));
      mediaList.SelectedItems.Clear();
      foreach (var selectedParam in selectedParams) mediaList.SelectedItems.Add(selectedParam);
      e.Handled = true;
    }
    private void InvertSelectionCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = mediaList.Items.Count > 0;
      e.Handled = true;
    }

    private void DeselectAllExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      // Clearing the selection raises SelectionChanged, which also resets every row's IsSelected
      // through commitSelectedFromList.
      mediaList.SelectedIndex = -1;
      e.Handled = true;
    }
    private void DeselectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = mediaList.SelectedItems.Count > 0;
      e.Handled = true;
    }
    private void SelectAllExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      mediaList.SelectAll();
      e.Handled = true;
    }
    private void SelectAllCanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = mediaList.Items.Count > 0;
      e.Handled = true;
    }
    private void InputManager_DMXInputModeChange(object sender, ELM.Model.Input.InputManager.EInputMode mode)
    {
      // The mode change may arrive off the UI thread, so Close is posted to the UI thread.
      UiDispatch.CheckBeginInvokeOnUI(() =>
      {
        // The window is only used in DMX input mode and closes once the mode returns to none.
        if (mode == ELM.Model.Input.InputManager.EInputMode.none) Close();
      });
    }

    private void FilterBox_FilterChanged(FilterBox sender, string[] filters)
    {
      applyFilters();
    }

    private void applyFilters()
    {
      // Assigning the predicate makes the view run it again on every row; the filter terms are
      // read from filterBox.Filters each time.
      mediaList.Items.Filter = isParamVisible;
    }

    /// <summary>
    /// A row is visible only if every term matches it, so with no terms every row is visible. For
    /// example, with the terms "intro" and "opacity", both must appear in the media name or the
    /// parameter name.
    /// </summary>
    private bool isParamVisible(object item)
    {
      var paramVm = item as ParamViewModel;
      foreach (var filter in filterBox.Filters)
      {
        if (!isParamContainFilter(paramVm, filter))
        {
          return false;
        }
      }
      return true;
    }

    private bool isParamContainFilter(ParamViewModel param, string filter)
    {
      // A term matches if it is a case-insensitive substring of either the media name or the
      // parameter name.
      return (param.MediaName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1)
              || (param.ParamName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) != -1);
    }

    /// <summary>
    /// Gives the selected DMX-enabled rows consecutive addresses starting from the box value. In
    /// grid order, starting at 10 with rows of 1, 2 and 1 channels, they get 10, 11 and 13. With
    /// the repeat option checked, rows are sorted by name, and rows that share a name get the same
    /// address. For example, two 1-channel "Opacity" rows and one "Volume" row starting at 10 get
    /// 10, 10 and 11.
    /// </summary>
    private void AssignAddressesBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      var sameParamNextAddress = assignAddressRepeatEachEffectBox.IsChecked.Value;
      var nextAddress = (int)assignAddressFromBox.Value;

      ParamViewModel previousParam = null;
      IEnumerable<ParamViewModel> selectedParams = Enumerable.Where<ParamViewModel>(Enumerable.Cast<ParamViewModel>(mediaList.SelectedItems), i => i.IsDMXEnabled);

      if(Enumerable.Count(selectedParams) < 2) return; // Don't change if less than 2 params are selected

      if (sameParamNextAddress)
        selectedParams = selectedParams.OrderBy(j => j.ParamName);
      else
        selectedParams = selectedParams.OrderBy(k => mediaList.Items.IndexOf(k));
      
      // Setting Address raises PropertyChanged. Without the guard, the handler would copy each new
      // address onto the whole selection.
      m_updatingSelectedParamItems = true;
      foreach (var paramViewModel in selectedParams)
      {
        if (sameParamNextAddress)
        {
          if (previousParam?.ParamName == paramViewModel.ParamName)
          {
            // Steps back by the previous row's width so that this row reuses the previous row's
            // start address.
            nextAddress -= previousParam.NbChannels;
          } 
        }
        paramViewModel.Address = nextAddress;
        nextAddress += paramViewModel.NbChannels;
        previousParam = paramViewModel;
      }
      m_updatingSelectedParamItems = false;
      // The guard kept ParamViewModel_PropertyChanged from marking the show, so it is marked here.
      m_mainView.HasBeenModified = true;
      updateAllAddressErrors();
      // Re-sorts the grid ascending on column 3 after the addresses change.
      m_dataGridSort.sort(3, ListSortDirection.Ascending);
    }

    private void OffsetBtn_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      var offset = (int)offsetAddressBox.Value;
      var offsetParams = Enumerable.Where<ParamViewModel>(Enumerable.Cast<ParamViewModel>(mediaList.SelectedItems), i => i.IsDMXEnabled);

      // Shifting is all or nothing: if any row's new start address falls outside 1 to 512, no row
      // moves. For example, address 510 with an offset of +5 gives 515, so the whole shift is
      // refused. Only the start address is checked; a 2-channel row that ends past 512 is then
      // flagged by updateAddressError.
      var outOfRangeParam = offsetParams.FirstOrDefault(i => i.Address + offset < 1 || i.Address + offset > 512);
      if (outOfRangeParam != null)
      {
        m_mainView.EventHandler.onInfo(Localizer.T("OverlappingAddress", "Title"), Localizer.T("OverlappingAddress", "Text", outOfRangeParam.ParamName, outOfRangeParam.Address.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        return;
      }
      m_updatingSelectedParamItems = true;
      foreach (var param in offsetParams)
      {
        param.Address += offset;
        m_mainView.HasBeenModified = true;
      }
      m_updatingSelectedParamItems = false;
      offsetAddressBox.Value = 0m;
      updateAllAddressErrors();
    }

    /// <summary>
    /// Adds one row per target of the slot's source, numbering them from 0 in target order. If the
    /// slot has no source, or its source is not remotely controllable, nothing is added and null is
    /// returned; otherwise the last row created is returned.
    /// </summary>
    ParamViewModel addViewModelsForSlot(MediaSlot slot)
    {
      ParamViewModel paramVm = null;
      var mediaSource = slot.Source;
      if (mediaSource != null && mediaSource.RemotelyControllable != null)
      {
        var iParam = 0;
        foreach (var target in mediaSource.RemotelyControllable.Targets)
        {
          paramVm = new ParamViewModel(slot, mediaSource, target, iParam);
          m_params.Add(paramVm);
          paramVm.PropertyChanged += ParamViewModel_PropertyChanged;
          iParam++;
        }
      }
      return paramVm;
    }

    private void MediaRemoteWindow_Closing(object sender, CancelEventArgs e)
    {
      // Another handler may have cancelled the close, so subscriptions are removed only when the
      // window is really closing.
      if (e.Cancel == true)
        return;
      foreach (var slot in m_mediaManager.Slots)
        slot.SourceChange -= Slot_SourceChange;
      foreach (var param in Params)
        param.Cleanup();
      m_mainView.Console.InputManager.DMXInputModeChange -= InputManager_DMXInputModeChange;
      if (this.IsActive)
        Application.Current.MainWindow.Focus(); // To fix keyboard focus issue
    }

    private void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      commitSelectedFromList();
    }

    /// <summary>
    /// Copies the grid selection into the IsSelected flags, which ParamViewModel_PropertyChanged
    /// uses to choose which rows receive a copied edit.
    /// </summary>
    private void commitSelectedFromList()
    {
      foreach (var param in Params) param.IsSelected = false;
      foreach (var param in Enumerable.Cast<ParamViewModel>(mediaList.SelectedItems)) param.IsSelected = true;
    }

    private void ParamViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (m_updatingSelectedParamItems) return;
      // The modified flag is set on the UI thread, because the change may have come from
      // elsewhere.
      UiDispatch.CheckBeginInvokeOnUI(() =>
      {
        m_mainView.HasBeenModified = true;
      });
      var sourceParam = sender as ParamViewModel;
      if (sourceParam.IsSelected) // If changing one of several selected parameters
      {
        m_updatingSelectedParamItems = true;
        try
        {
          // An IsDMXEnabled change is copied to every other selected row. Address, resolution and
          // scale are copied only to selected rows that are already DMX-enabled.
          foreach (var param in Enumerable.Where(Params, i => i.IsSelected && i != sender))
          {
            if (e.PropertyName == "IsDMXEnabled")
            {
              param.IsDMXEnabled = sourceParam.IsDMXEnabled;
            }
            else
            {
              if (param.IsDMXEnabled)
              {
                if (e.PropertyName == "Address")
                {
                  param.Address = sourceParam.Address;
                }
                else if (e.PropertyName == "ResolutionIndex")
                {
                  param.ResolutionIndex = sourceParam.ResolutionIndex;
                }
                else if (e.PropertyName == "ScaleMinimum")
                {
                  param.ScaleMinimum = sourceParam.ScaleMinimum;
                }
                else if (e.PropertyName == "ScaleMaximum")
                {
                  param.ScaleMaximum = sourceParam.ScaleMaximum;
                }
              }
            }            
            updateAddressError(param);
          }
        }
        catch (Exception ex)
        {
          // An exception from any of the setters stops the copying, and it is reported through the
          // main view's error handler.
          m_mainView.EventHandler.onError(Localizer.T("StreadOnlyable", "ReadOnlyTitle"), ex);
        }
      }
      
      // Only these properties change which channels a row occupies; scale edits do not need a
      // conflict recheck.
      if (e.PropertyName == "Address" || e.PropertyName == "ResolutionIndex" || e.PropertyName == "IsDMXEnabled")
        updateAllAddressErrors();
      m_updatingSelectedParamItems = false;
    }

    private void updateAllAddressErrors()
    {
      foreach (var param in Params) updateAddressError(param);
    }

    /// <summary>
    /// A disabled row never has an error. A row whose last channel would pass 512 always has one:
    /// address 512 with 2 channels gives 514, which is over 513, while 511 with 2 channels uses 511
    /// and 512 and passes.
    /// </summary>
    private void updateAddressError(ParamViewModel param)
    {
      if (param == null) return;

      if (param.IsDMXEnabled == false)
      {
        param.AddressError = false;
        return;
      }
      else if (param.Address + param.NbChannels > 513)
      {
        param.AddressError = true;
        return;
      }

      param.AddressError = hasAddressConflict(param.Address, param.NbChannels, param);
    }

    /// <summary>
    /// Compares the row only with other DMX-enabled rows, checking overlaps between 1-channel and
    /// 2-channel widths. For example, a 2-channel row at 10 conflicts with a row at 11, and a row
    /// at 10 conflicts with a 2-channel row at 9.
    /// </summary>
    private bool hasAddressConflict(int address, int nbChannels, ParamViewModel excludedParam)
    {
      foreach (var param in m_params)
      {
        if (param == excludedParam || !param.IsDMXEnabled) continue;
        if (nbChannels == 2 && param.Address == address + 1) return true; // Conflict if new param is 2 channels and next address has element
        if (param.NbChannels == 2 && param.Address + 1 == address) return true; // Conflict if new param has element in first channel but address of second channel is another param
        if (nbChannels == 1 && param.NbChannels == 2 && param.Address == address) return true; // Conflict if new param first channel overlaps a param that uses two channels
        if (nbChannels == 2 && param.NbChannels == 1 && param.Address == address) return true; // Conflict if new param second channel overlaps a param that uses one channel
      }
      return false;
    }

    public ObservableCollection<ParamViewModel> Params
    {
      get
      {
        return m_params;
      }
    }

    /// <summary>
    /// A source change can be raised from another thread, so the method re-posts itself to the
    /// dispatcher.
    /// </summary>
    void Slot_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
    {
      if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
      {
        Dispatcher.BeginInvoke(() => Slot_SourceChange(slot, reason));
        return;
      }
      // ToList takes a snapshot, so rows can be removed from Params while looping. Each removed
      // row's handlers are detached before the rows are rebuilt from the new source.
      foreach (var param in Params.Where(p => p.MediaId == slot.Id).ToList())
      {
        param.PropertyChanged -= ParamViewModel_PropertyChanged;
        param.Cleanup();
        Params.Remove(param);
      }
      addViewModelsForSlot(slot);
      updateAllAddressErrors();
    }

		/// <summary>
		/// One grid row per bound target. Setting its properties writes straight through to the
		/// target's DMXRemoteParameterEvaluator, so its setters need an evaluator to exist.
		/// </summary>
		public class ParamViewModel : ObservableObject
		{
			private int m_address     = 1;
			private bool m_isDMXEnabled;
			private double m_scaleMinimum;
			private double m_scaleMaximum;
			private bool m_addressError;

			private MediaSlot m_slot;
			private MediaSource m_source;
			private IBindableTarget m_target;

			public ParamViewModel(MediaSlot slot, MediaSource source, IBindableTarget target, int paramIndex)
			{
				m_slot = slot;
				m_source = source;
				m_target = target;
				ParamIndex = paramIndex;
				// The scale defaults to the target's own range until an existing evaluator
				// overrides it.
				m_scaleMinimum = target.Min;
				m_scaleMaximum = target.Max;
				Minimum= target.Min;
				Maximum= target.Max;

				// When the target range crosses zero, the editable bounds are widened to plus or
				// minus the full span. For example, a target of -1 to 1 gives bounds of -2 and 2.
				if (target.Min < 0 && target.Max > 0)
				{
					Minimum = -(target.Max - target.Min);
					Maximum = target.Max - target.Min;
				}

				if (Evaluator != null)
				{
					m_isDMXEnabled = Evaluator.IsEnabled;
					// The evaluator stores a 0-based address, and the row shows it 1-based, so
					// evaluator address 0 is shown as 1.
					m_address = Evaluator.Address + 1;
					m_scaleMinimum = Evaluator.ScaleMinimum;
					m_scaleMaximum = Evaluator.ScaleMaximum;
				}
				m_slot.ThumbnailChange += M_slot_ThumbnailChange;
			}

			public string MediaName { get { return m_source.Name; } }
			public int MediaId { get { return m_slot.Id; } }
			public String MediaIdStr { get { return ViewConstants.formatMediaIdStr(MediaId); } }
			public String ParamName { get { return m_target.DisplayName.Value; } }
			public int ParamIndex { get; private set; }

			/// <summary>
			/// Looked up again on every access; it is null when the target has no evaluator or its
			/// evaluator is not a DMXRemoteParameterEvaluator.
			/// </summary>
			DMXRemoteParameterEvaluator Evaluator { get { return m_source.RemotelyControllable.getEvaluator(m_target) as DMXRemoteParameterEvaluator; } }

			public bool IsDMXEnabled
			{
				get { return m_isDMXEnabled; }
				set
				{
					if (m_isDMXEnabled == value)
						return;
					m_isDMXEnabled = value;
					// The new evaluator starts with the row's current scale and its address
					// converted back to 0-based.
					if (Evaluator == null) // If adding first time
						m_source.RemotelyControllable.setEvaluator(new DMXRemoteParameterEvaluator(m_target)
						{
							ScaleMinimum = ScaleMinimum,
							ScaleMaximum = ScaleMaximum,
							Address = Address - 1,
						});
					Evaluator.IsEnabled = m_isDMXEnabled;
					OnPropertyChanged(nameof(IsDMXEnabled));
					// MediaOpacity is derived from IsDMXEnabled, so its change is also announced.
					OnPropertyChanged(nameof(MediaOpacity));
				}
			}

			/// <summary>
			/// Rows without an evaluator count as one channel.
			/// </summary>
			public int NbChannels { get { return Evaluator?.NbChannels ?? 1; } }

			public int ResolutionIndex
			{
				// Index 0 means one channel and index 1 means two; the setter stores the index
				// plus one.
				get { return Evaluator?.NbChannels == 2 ? 1 : 0; }
				set { Evaluator.NbChannels = value + 1;  OnPropertyChanged(nameof(ResolutionIndex));}
			}

			public double MediaOpacity
			{
				get
				{
          // Rows that are not DMX-enabled are shown at half opacity.
          return IsDMXEnabled == true ? 1.0 : 0.5;
				}
			}

			/// <summary>
			/// Raises no change notification; it is written only by commitSelectedFromList.
			/// </summary>
			public bool IsSelected { get; set; } = false;

			public double ScaleMinimum
			{
				get { return m_scaleMinimum; }
				// The value is stored in the row and in the evaluator.
				set { m_scaleMinimum = value; Evaluator.ScaleMinimum = value; OnPropertyChanged(nameof(ScaleMinimum));  }
			}

      public double ScaleMaximum
      {
        get { return m_scaleMaximum; }
        set { m_scaleMaximum = value; Evaluator.ScaleMaximum = value; OnPropertyChanged(nameof(ScaleMaximum)); }
      }

      public double Minimum { get; private set; }
      public double Maximum { get; private set; }

      public bool AddressError
			{
				get
				{
					return m_addressError;
				}
				set
				{
					// Notifies only on a real change, because updateAllAddressErrors sets this
					// flag on every row.
					if (AddressError == value) return;
					m_addressError = value;
					OnPropertyChanged(nameof(AddressError)); 
				}
			}

			public int Address
			{
				get { return m_address; }
				// For example, setting Address to 1 stores 0 in the evaluator.
				set { m_address = value; Evaluator.Address = value - 1; OnPropertyChanged(nameof(Address)); }
			}

			void M_slot_ThumbnailChange(object slot, System.Windows.Media.Imaging.BitmapSource bitmap)
			{
				OnPropertyChanged(nameof(MediaThumbnail));//to update visuals
			}

			public ImageSource MediaThumbnail
			{
				get
				{
					return ViewConstants.imageForMediaSlot(m_slot);
				}
			}

			/// <summary>
			/// Detaches from the slot's thumbnail event so the slot no longer holds the row. It is
			/// called on close and when a slot's rows are rebuilt.
			/// </summary>
			public void Cleanup()
			{
				m_slot.ThumbnailChange -= M_slot_ThumbnailChange;
			}
		}

		protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);
    }

    /// <summary>
    /// Overload for command bindings that pass ExecutedRoutedEventArgs; it saves just like the
    /// RoutedEventArgs version.
    /// </summary>
    private void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      m_mainView.save();
    }
	}
}
