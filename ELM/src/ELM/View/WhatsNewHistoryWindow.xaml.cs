/*
 * Once the window has loaded, fetches the release history from the update feed and renders each
 * valid entry, newest first, into the notes panel. A status line shows progress during loading and
 * explains why nothing is shown when the result is empty. Fetch errors are logged rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ELM.Model.Diagnostics;
using ELM.Model.Update;
using ELM.View.Update;

namespace ELM.View
{
  /// <summary>
  /// Scrollable changelog of every release, newest first, one section per version.
  /// </summary>
  public partial class WhatsNewHistoryWindow : Window
  {
    public WhatsNewHistoryWindow(IMainView view)
    {
      InitializeComponent();
      m_view = view;
      Loaded += WhatsNewHistoryWindow_Loaded;
    }

    /// <summary>Opens the changelog as a dialog; uses the main window as owner
    /// when none is supplied.</summary>
    public static void Show(IMainView view, System.Windows.Window? owner)
    {
      WhatsNewHistoryWindow win = new(view);
      // Application.Current may be null, in which case the dialog has no owner. ShowDialog blocks
      // until the window closes.
      win.Owner = owner ?? System.Windows.Application.Current?.MainWindow;
      win.ShowDialog();
    }

    private async void WhatsNewHistoryWindow_Loaded(Object sender, RoutedEventArgs a)
    {
      statusText.Text = Localizer.T(awe.jlw(58378838), awe.jlw(60703567));
      VersionHistoryResponse? response = null;
      Boolean failed = false;
      try
      {
        // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
        response = await UpdateFeed.FetchAsync().ConfigureAwait(true);
      }
      catch (Exception ex)
      {
        failed = true;
        Log.Error(awe.jlw(63291474), ex);
      }

      // Drops null entries and entries whose identity is not valid, then sorts by identity in
      // descending order. A missing response or a missing version list gives an empty list.
      List<VersionHistoryEntry> entries = response?.Versions?
                                          .Where(e => e != null && UpdateFeed.IdentityOf(e).IsValid)
                                          .OrderByDescending(e => UpdateFeed.IdentityOf(e))
                                          .ToList()
                                          ?? new List<VersionHistoryEntry>();

      if (entries.Count == 0)
      {
        // With nothing to show, the message depends on the cause: a failure message if the fetch
        // threw, otherwise a message for an empty history.
        statusText.Text = failed
          ? Localizer.T(awe.jlw(60202692), awe.jlw(59170761))
          : Localizer.T(awe.jlw(61781288), awe.jlw(61525399));
        return;
      }

      statusText.Visibility = Visibility.Collapsed;
      foreach (VersionHistoryEntry entry in entries)
        ReleaseNotesRenderer.Append(notesPanel, entry, showVersionHeader: true);
    }


    private readonly IMainView m_view;

    private void closeBtn_Click(Object sender, RoutedEventArgs a)
    {
      Close();
    }
  }
}
