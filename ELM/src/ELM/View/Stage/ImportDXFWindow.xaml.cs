/*
 * Dialog that lists DXF layers as checkable rows, all checked at first, and after closing reports
 * which layers remain checked along with five import options. The list allows multi-row
 * highlighting. Changing the check on one highlighted row copies that value to every other
 * highlighted row. The select-all, deselect-all and invert menu handlers raise a flag that
 * suppresses this copying. Callers read SelectedLayers and the Create* properties after the dialog
 * returns true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.View.Utils;
using MahApps.Metro.Controls;
using netDxf.Tables;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELM.View.Stage
{

  public partial class ImportDXFWindow : MetroWindow
  {

    /// <summary>
    /// Row model for one layer; IsSelected is the check state, which is separate from the ListBox's
    /// row highlighting.
    /// </summary>
    public class StageImportViewModel : ObservableObject
    {
      private bool m_isSelected;

      public string       Name       { get; set; }
      public bool IsSelected
      {
        get
        {
          return m_isSelected;
        }
        set
        {
          // This guard raises events only on real changes, and it is what ends the propagation
          // loop, because rows that already hold the value return here at once.
          if (m_isSelected == value)
          {
            return;
          }
          m_isSelected = value;
          IsSelectedChanged?.Invoke(this, value);
          OnPropertyChanged(nameof(IsSelected));
        }
      }
      public Layer           Layer { get; set; }

      public event EventHandler<bool> IsSelectedChanged;
    }

    /// <summary>
    /// True while a menu handler rewrites every row, so that ViewModel_IsSelectedChanged does not
    /// spread each single change.
    /// </summary>
    private bool m_updatingSelecton = false;
    public ImportDXFWindow(IEnumerable<Layer> layers)
    {
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Owner = Application.Current.MainWindow as Window;
      init(layers);
      stageList.MouseDoubleClick += stageList_MouseDoubleClick;
      importBtn.Click            += ImportBtn_Click;
      closeBtn .Click            += CloseBtn_Click;
      // Queued on the dispatcher so the focus call runs after the constructor has returned rather
      // than during construction.
      Dispatcher.BeginInvoke(() =>
      {
        stageList.Focus();
      });
    }

    private void ImportBtn_Click(object sender, RoutedEventArgs a)
    {
      // The options are copied only here, so closing through the close button leaves them all
      // false.
      CreateOneStagePerLayer = createOneStagePerLayer.IsChecked.Value;
      CreateOneStripPerLine  = createOneStripPerLine .IsChecked.Value;
      CreateFront            = createProjectionFront .IsChecked.Value;
      CreateTop              = createProjectionTop   .IsChecked.Value;
      CreateSide             = createProjectionSide  .IsChecked.Value;
      DialogResult           = true;
      Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs a)
    {
      DialogResult = false;
      Close();
    }

    public bool CreateOneStagePerLayer { get; set; }

    public bool CreateOneStripPerLine  { get; set; }

    public bool CreateFront            { get; set; }

    public bool CreateTop              { get; set; }

    public bool CreateSide             { get; set; }

    /// <summary>
    /// Evaluated lazily over the current rows, so each enumeration reflects the check states at
    /// that moment.
    /// </summary>
    public IEnumerable<Layer> SelectedLayers
    {
      get
      {
        return stageList.Items.
          Cast<StageImportViewModel>().
          Where               ((StageImportViewModel a) => a.IsSelected).
          Select              ((StageImportViewModel a) => a.Layer    );
      }
    }

    private void init(IEnumerable<Layer> layers)
    {
      List<StageImportViewModel> items = [];
      foreach (var layer in layers)
      {
        var vm = new StageImportViewModel()
        {
          Name           = layer.Name,
          Layer          = layer,
          IsSelected     = true
        };
        // The subscription is added after the initializer has set IsSelected to true, so building
        // the rows raises no propagation.
        vm.IsSelectedChanged += ViewModel_IsSelectedChanged;
        items.Add(vm);
      }
      stageList.ItemsSource       = items;
      // Extended mode lets several rows be highlighted with Ctrl or Shift, and the check
      // propagation below acts on that set.
      stageList.SelectionMode     = SelectionMode.Extended;
      selectAllMenuItem.IsEnabled =
      deselectAllMenuItem.IsEnabled =
      invertSelectionMenuItem.IsEnabled = true;
      // Default to top projection checked
      createProjectionTop.IsChecked = true;
    }

    /// <summary>
    /// Example: rows A, B and C are highlighted and the user unchecks B. This handler sets A, B and
    /// C to false. A and C each re-enter the handler, which sets the same values again, and the
    /// setter's equality guard stops it there.
    /// </summary>
    private void ViewModel_IsSelectedChanged(object? sender, bool a)
    {
      // A change on a row outside the highlighted set stays local to that row.
      if (!stageList.SelectedItems.Contains(sender))
      {
        return;
      }
      if (m_updatingSelecton)
      {
        return;
      }
      foreach (StageImportViewModel item in stageList.SelectedItems.Cast<StageImportViewModel>())
      {
        item.IsSelected = a;
      }
    }

    private void selectAll_Click(object sender, RoutedEventArgs a)
    {
      // Without the flag, changing a highlighted row would copy its value to the other highlighted
      // rows before the loop reaches them.
      m_updatingSelecton = true;
      foreach (StageImportViewModel item in stageList.Items.Cast<StageImportViewModel>())
      {
        item.IsSelected = true;
      }
      m_updatingSelecton = false;
    }

    private void deselectAll_Click(object sender, RoutedEventArgs a)
    {
      m_updatingSelecton = true;
      foreach (StageImportViewModel item in stageList.Items.Cast<StageImportViewModel>())
      {
        item.IsSelected = false;
      }
      m_updatingSelecton = false;
    }

    private void invertSelection_Click(object sender, RoutedEventArgs a)
    {
      // Here the flag matters most. Flipping highlighted row A would otherwise push A's new value
      // onto the other highlighted rows, and the loop would then flip those rows again.
      m_updatingSelecton = true;
      foreach (StageImportViewModel item in stageList.Items.Cast<StageImportViewModel>())
      {
        item.IsSelected    = !item.IsSelected;
      }
      m_updatingSelecton = false;
    }

    private void stageList_MouseDoubleClick(object sender, MouseButtonEventArgs a)
    {
      // Double-clicks are handled only when their source lies under a ListBoxItem, as tested by
      // AnyParent.
      if (!(a.OriginalSource as DependencyObject).AnyParent((DependencyObject b) => b is ListBoxItem))
      {
        return;
      }
      if (a.LeftButton != MouseButtonState.Pressed)
      {
        return;
      }
      // Double-clicks on a CheckBox are left to the CheckBox, so the row is not toggled a second
      // time.
      if  ((a.OriginalSource as DependencyObject).AnyParent((DependencyObject c) => c is CheckBox))
      {
        return;
      }
      if (stageList.SelectedItem != null)
      {
        StageImportViewModel stageImportViewModel = stageList.SelectedItem as StageImportViewModel;
        // This goes through the setter, so the new value also spreads to the other highlighted
        // rows, because the clicked row is one of them.
        stageImportViewModel.IsSelected = !stageImportViewModel.IsSelected;
      }
    }
  }
}
