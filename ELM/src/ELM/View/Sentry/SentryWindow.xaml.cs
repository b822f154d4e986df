/*
 * Hosts the sentry control for the given view model inside a window owned by the main window. The
 * window disposes that view model when it closes. ApplyTestState drives the view model through its
 * add-rule and test-notify commands.
 */
using System;
using System.Windows;
using ELM.ViewModel.Sentry;

namespace ELM.View.Sentry;

public partial class SentryWindow : MahApps.Metro.Controls.MetroWindow, ISentryTestWindow
{
    // -- constructor -----------------------------------------------------

    public SentryWindow(SentryViewModel vm)
    {
        if (vm is null) throw new ArgumentNullException(nameof(vm));

        InitializeComponent();

        m_vm = vm;
        sentryControl.DataContext = m_vm;
        
        var main = Application.Current?.MainWindow;
        // The main window is not made its own owner.
        if (main != null && main != this) Owner = main;

        Closed += onClosed;
    }

    // ---- TEST HOOK IMPLEMENTATION ----
    public void ApplyTestState(string filter, string group)
    {
        if (m_vm == null) return;

        // 1. Create the new rule in the UI
        m_vm.AddRuleCommand.Execute(null);
        
        // Sends a test notification after the new rule has been added.
        m_vm.TestNotifyCommand.Execute(null);
    }

    // -- fields ----------------------------------------------------------

    private readonly SentryViewModel m_vm;

    // -- event handlers --------------------------------------------------

    private void onClosed(object? sender, EventArgs a)
    {
        // The window owns the view model's lifetime, so it cannot be reused after the window
        // closes.
        Closed -= onClosed;
        m_vm?.Dispose();
    }

}
