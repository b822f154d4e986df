/*
 * Dialog that lists stages as checkable rows, keeping each row's name, id and initial check state,
 * and after closing reports the ids of the rows still checked. The list allows multi-row
 * highlighting. Changing the check on one highlighted row copies the value to every other
 * highlighted row. Menu handlers for select all, deselect all and invert raise a flag that
 * suppresses this copying. Callers read SelectedIds after the dialog returns true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.View.Utils;
using MahApps.Metro.Controls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELM.View.Stage
{

  public partial class ImportStagesWindow : MetroWindow
  {

    /// <summary>
    /// Row model for one stage; the caller also uses it to describe the input rows.
    /// </summary>
    public class StageImportViewModel : ObservableObject
    {
      private bool m_isSelected;

      public string Name       { get; set; }
      public bool IsSelected
      {
        get
        {
          return m_isSelected;
        }
        set
        {
          // Unchanged values return here without raising events, which also stops the repeated
          // propagation between highlighted rows.
          if (m_isSelected == value)
          {
            return;
          }
          m_isSelected = value;
          IsSelectedChanged?.Invoke(this, value);
          OnPropertyChanged(nameof(IsSelected));
        }
      }
      public string Id         { get; set; }

      public event EventHandler<bool> IsSelectedChanged;
    }

    /// <summary>
    /// Set only while a menu handler updates every row, so each single change is not copied to the
    /// highlighted rows.
    /// </summary>
    private bool m_updatingSelecton = false;
    public ImportStagesWindow(IEnumerable<StageImportViewModel> stages)
    {
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Owner = Application.Current.MainWindow as Window;
      init(stages);
      stageList.MouseDoubleClick += stageList_MouseDoubleClick;
      importBtn.Click            += ImportBtn_Click;
      closeBtn .Click            += CloseBtn_Click;
      // Queued so that focusing the list happens after construction has finished.
      Dispatcher.BeginInvoke(() =>
      {
        stageList.Focus();
      });
    }

    private void ImportBtn_Click(object sender, RoutedEventArgs a)
    {
      DialogResult = true;
      Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs a)
    {
      DialogResult = false;
      Close();
    }

    private void init(IEnumerable<StageImportViewModel> stages)
    {
      List<StageImportViewModel> items = [];
      foreach (var stage in stages)
      {
        // New row objects are built, so the dialog's check changes never touch the caller's
        // instances, and the result is read only through SelectedIds.
        var vm = new StageImportViewModel()
        {
          Name           = stage.Name,
          Id             = stage.Id,
          IsSelected     = stage.IsSelected
        };
        // The subscription comes after IsSelected is copied in the initializer, so building the
        // list triggers no propagation.
        vm.IsSelectedChanged += ViewModel_IsSelectedChanged;
        items.Add(vm);
      }
      stageList.ItemsSource       = items;
      stageList.SelectionMode     = SelectionMode.Extended;
      selectAllMenuItem.IsEnabled =
      deselectAllMenuItem.IsEnabled =
      invertSelectionMenuItem.IsEnabled = true;
    }

    /// <summary>
    /// If the changed row is highlighted, its value goes to all highlighted rows. Those rows
    /// re-enter the handler with the same value, and the setter's guard then stops the cycle.
    /// </summary>
    private void ViewModel_IsSelectedChanged(object? sender, bool a)
    {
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

    /// <summary>
    /// Lazily evaluated; every enumeration reads the check states at that moment.
    /// </summary>
    public IEnumerable<string> SelectedIds
    {
      get
      {
        return stageList.Items.
          Cast<StageImportViewModel>().
          Where(        (StageImportViewModel a) => a.IsSelected).
          Select(       (StageImportViewModel a) => a.Id);
      }
    }

    private void selectAll_Click(object sender, RoutedEventArgs a)
    {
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
      // Without the flag, inverting the first highlighted row would copy its new state onto the
      // later highlighted rows, which the loop would then invert again.
      m_updatingSelecton = true;
      foreach (StageImportViewModel item in stageList.Items.Cast<StageImportViewModel>())
      {
        item.IsSelected    = !item.IsSelected;
      }
      m_updatingSelecton = false;
    }

    private void stageList_MouseDoubleClick(object sender, MouseButtonEventArgs a)
    {
      // Only double-clicks whose source AnyParent finds under a ListBoxItem toggle a row.
      if (!(a.OriginalSource as DependencyObject).AnyParent((DependencyObject b) => b is ListBoxItem))
      {
        return;
      }
      if (a.LeftButton != MouseButtonState.Pressed)
      {
        return;
      }
      // A double-click on a CheckBox is skipped so that the CheckBox's own toggling is not
      // doubled.
      if  ((a.OriginalSource as DependencyObject).AnyParent((DependencyObject c) => c is CheckBox))
      {
        return;
      }
      if (stageList.SelectedItem != null)
      {
        StageImportViewModel stageImportViewModel = stageList.SelectedItem as StageImportViewModel;
        // This uses the setter, so the toggle also propagates to the other highlighted rows.
        stageImportViewModel.IsSelected = !stageImportViewModel.IsSelected;
      }
    }
  }
}
