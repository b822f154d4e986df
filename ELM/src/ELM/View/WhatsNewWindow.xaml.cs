/*
 * Shows release notes for one or more history entries, using the same renderer as the full
 * history, and opens the full history dialog on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ELM.Model.Diagnostics;
using ELM.Model.Update;
using ELM.View.Update;

namespace ELM.View
{
  /// <summary>
  /// What's-new window: the release notes for the given versions, one section per
  /// version, with a link to the full changelog.
  /// </summary>
  public partial class WhatsNewWindow : Window
  {
    /// <summary>
    /// A null entry becomes an empty list, so the window opens with no notes rather than failing.
    /// </summary>
    public WhatsNewWindow(VersionHistoryEntry? entry, IMainView view)
      : this(entry == null ? Array.Empty<VersionHistoryEntry>() : new[] { entry }, view)
    {
    }

    public WhatsNewWindow(IReadOnlyList<VersionHistoryEntry> entries, IMainView view)
    {
      InitializeComponent();
      m_view = view;
      Owner = System.Windows.Application.Current?.MainWindow;

      // Guards against a null list so the loop below runs zero times instead of throwing.
      entries = entries ?? Array.Empty<VersionHistoryEntry>();

      headerText.Text = awe.jlw(58581612);
      summaryText.Visibility = Visibility.Collapsed;

      foreach (VersionHistoryEntry each in entries)
        ReleaseNotesRenderer.Append(notesPanel, each, showVersionHeader: true);
    }

    private void historyLink_Click(Object sender, RoutedEventArgs a)
    {
      try
      {
        // The history dialog is owned by this window's owner, or by this window when it has none.
        // Errors from opening it are logged, and this window stays open.
        WhatsNewHistoryWindow.Show(m_view, Owner ?? this);
      }
      catch (Exception ex)
      {
        Log.Error(awe.jlw(63812179), ex);
      }
    }

    private readonly IMainView m_view;

    private void closeBtn_Click(Object sender, RoutedEventArgs a)
    { Close(); }
  }
}
