/*
 * Lists the project's controllers as rows, tracks the selected row and which pane is shown, and
 * keeps each row's status current. The constructor hooks table changes to Rebuild and gateway
 * changes to Refresh; both handlers are pushed to the UI thread. It also starts a two-second
 * Refresh timer when a WPF application exists. Rebuild recreates the rows and restores the
 * selection. Refresh re-evaluates each row, applies output routing for online gateways, and
 * updates the counters and any open link or manual pane. Primary and Secondary map a row's state
 * to an action, and Dispose stops the timer and unhooks both events.
 */
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static ELM.Model.StripFixture;
using ELM.Model.Transactions;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ELM.ViewModel.DeviceManager
{
  public partial class ProjectControllersViewModel : ObservableObject, IDisposable
  {
    private readonly DeviceManagerWorkspaceViewModel m_workspace;
    private readonly ELM.Model.Console m_console;
    private readonly DispatcherTimer m_timer;
    private bool m_disposed;
    public ObservableCollection<ProjectControllerRowViewModel> Rows { get; } = new();
    /// <summary>
    /// Changing the selection always returns to the details pane and clears the status message.
    /// </summary>
    [ObservableProperty] private ProjectControllerRowViewModel _selectedRow;
    [ObservableProperty] private ProjectPaneMode _paneMode;
    [ObservableProperty] private string _statusMessage = "";
    public ObservableCollection<LinkCandidateViewModel> Candidates { get; } = new();
    [ObservableProperty] private bool _showAllUnits;
    public ObservableCollection<ReviewChangeRow> ReviewChanges { get; } = new();
    [ObservableProperty] private bool _isReviewLoading;
    [ObservableProperty] private string _reviewNote = "";
    [ObservableProperty] private string _reviewProblems = "";
    [ObservableProperty] private string _reviewSummary = "";
    [ObservableProperty] private bool _useStaticAddress;
    [ObservableProperty] private string _proposedIp = "";
    [ObservableProperty] private bool _restartConfirmed;
    [ObservableProperty] private bool _reviewNeedsRestart;
    [ObservableProperty] private bool _canApply;
    /// <summary>
    /// True while StartReviewAsync seeds ProposedIp and UseStaticAddress, so their change handlers
    /// do not rebuild the review too early.
    /// </summary>
    private bool m_buildingReview;
    /// <summary>
    /// Network context captured by StartReviewAsync and reused by every BuildReview call during
    /// that review.
    /// </summary>
    IReadOnlyList<IpSubnet> m_reviewSubnets = Array.Empty<IpSubnet>();
    string m_reviewNic = "";
    string m_reviewNetmask = "";
    private DeviceConfigState m_reviewCurrent;
    private ValidatedPlan m_reviewPlan;
    /// <summary>
    /// Raised by each review start, so only the newest config read may fill the pane.
    /// </summary>
    private int m_reviewToken;
    public ObservableCollection<ManualPortRow> ManualPorts { get; } = new();
    public ObservableCollection<ManualCheckRow> ManualChecks { get; } = new();
    [ObservableProperty] private string _manualIntro = "";
    [ObservableProperty] private string _manualNetwork = "";
    [ObservableProperty] private string _manualVerdict = "";
    [ObservableProperty] private bool _manualVerdictOk;
    [ObservableProperty] private string _markDoneText = "";
    /// <summary>
    /// Row count from the last Rebuild, used to spot the first time any rows appear.
    /// </summary>
    private int m_rowCount;

    public ProjectControllersViewModel(DeviceManagerWorkspaceViewModel workspace, ELM.Model.Console console)
    {
      m_workspace = workspace;
      m_console = console;
      // Each event is hooked only if its source exists when the view model is built.
      if (Table != null) Table.Changed += onTableChanged;
      if (m_console?.DeviceRegistry != null) m_console.DeviceRegistry.GatewayChanged += onGatewayChanged;
      // The periodic refresh runs only when Application.Current exists; otherwise status updates
      // come only from events and commands.
      if (Application.Current != null)
      {
        m_timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        m_timer.Tick += (_, _) => Refresh();
        m_timer.Start();
      }
      Rebuild();
    }

    private ProjectControllerTable Table => m_console?.DeviceManager?.ProjectControllers;
    /// <summary>
    /// Yields an empty sequence when there is no console or registry, so callers never have to
    /// check for null.
    /// </summary>
    private IEnumerable<Gateway> Gateways => (IEnumerable<Gateway>)m_console?.DeviceRegistry?.Gateways ?? Array.Empty<Gateway>();

    public bool HasControllers => Rows.Count > 0;
    public bool IsEmpty => Rows.Count == 0;
    public bool HasSelection => SelectedRow != null;
    public bool IsDetailsPane => PaneMode == ProjectPaneMode.Details;
    public bool IsLinkPane => PaneMode == ProjectPaneMode.Link;
    public bool IsReviewPane => PaneMode == ProjectPaneMode.Review;
    public bool IsManualPane => PaneMode == ProjectPaneMode.Manual;
    public int RequiredCount => Rows.Count;
    public int ReadyCount => Rows.Count(a => a.State == ProjectControllerState.Ready);
    public int NeedsSetupCount => Rows.Count(a => a.State == ProjectControllerState.NeedsSetup);
    public int MismatchCount => Rows.Count(a => a.State == ProjectControllerState.Mismatch);
    public int OfflineCount => Rows.Count(a => a.State == ProjectControllerState.Offline);
    /// <summary>
    /// Counts hardware not yet present and units never seen together as one waiting figure.
    /// </summary>
    public int WaitingCount => Rows.Count(a => a.State == ProjectControllerState.WaitingForHardware || a.State == ProjectControllerState.NotSeen);
    /// <summary>
    /// Joins show names, design refs and model counts, skipping empty values. Example: two
    /// controllers with show "A", no ref and model "X" give "(A)  -  2 x X". An empty model name is
    /// shown as "controller".
    /// </summary>
    public string HeaderText
    {
      get
      {
        var controllers = Table?.Controllers;
        if (controllers == null || controllers.Count == 0) return "";
        var parts = new List<string>();
        var venue = controllers.Select(a => a.ShowName).Where(a => a.Length > 0).Distinct().ToList();
        if (venue.Count > 0) parts.Add(string.Join(" - ", venue.Select(a => "(" + a + ")")));
        var reference = controllers.Select(a => a.DesignRef).Where(a => a.Length > 0).Distinct().ToList();
        if (reference.Count > 0) parts.Add("Design " + string.Join(" - ", reference));
        var models = controllers.GroupBy(ProjectControllerModels.DisplayModel)
          .Select(a => a.Count().ToString(CultureInfo.CurrentCulture) + " x " + (a.Key.Length > 0 ? a.Key : Localizer.T("ProjectControllersViewModel.Controller", "controller")));
        parts.Add(string.Join(" - ", models));
        return string.Join("  -  ", parts);
      }
    }

    private void onTableChanged(object sender, EventArgs a) => runOnUi(Rebuild);
    private void onGatewayChanged(object sender, GatewayChangedEventArgs a) => runOnUi(Refresh);
    /// <summary>
    /// Runs inline when there is no dispatcher or when already on the UI thread; otherwise it
    /// queues the action without waiting.
    /// </summary>
    private static void runOnUi(Action a)
    {
      var dispatcher = Application.Current?.Dispatcher;
      if (dispatcher == null || dispatcher.CheckAccess()) a();
      else dispatcher.BeginInvoke(a);
    }

    public void Rebuild()
    {
      if (m_disposed) return;
      // Remembers the selected controller by reference, so the same controller is reselected after
      // rows are recreated; otherwise the first row is selected.
      var selected = SelectedRow?.Controller;
      Rows.Clear();
      foreach (var controller in Table?.Controllers.OrderBy(a => a.Position) ?? Enumerable.Empty<ProjectController>())
        Rows.Add(new ProjectControllerRowViewModel(controller));
      // Refresh runs before the selection is restored, so the new rows already have their state
      // when the selection handlers fire.
      Refresh();
      SelectedRow = Rows.FirstOrDefault(a => a.Controller == selected) ?? Rows.FirstOrDefault();
      // Only when rows go from none to some does a workspace showing tab 1 move to tab 0.
      var firstResult = m_rowCount == 0 && Rows.Count > 0;
      m_rowCount = Rows.Count;
      if (firstResult && m_workspace != null && m_workspace.SelectedTab == 1) m_workspace.SelectedTab = 0;
      OnPropertyChanged(nameof(HasControllers));
      OnPropertyChanged(nameof(IsEmpty));
      OnPropertyChanged(nameof(HeaderText));
    }

    public void Refresh()
    {
      if (m_disposed) return;
      // Takes a snapshot of the gateways once, so every row is evaluated against the same list.
      var gateways = Gateways.ToList();
      bool routedAny = false;
      foreach (var row in Rows)
      {
        var status = ProjectControllerStatusEvaluator.Evaluate(row.Controller, gateways);
        row.Update(status);
        var gateway = status.Gateway;
        // Routing applies only to an online gateway with a valid IPv4 address. An exception is
        // logged for that row and the loop goes on with the rest.
        if (gateway != null && gateway.Presence == GatewayPresence.Online && IpMath.IsValidIpv4(gateway.Ip))
        {
          try { routedAny |= ProjectControllerRouting.Apply(m_console?.OutputManager, row.Controller, gateway.Ip) > 0; }
          catch (Exception ex) { ELM.Model.Diagnostics.Log.Error(nameof(ProjectControllersViewModel), ex); }
        }
      }
      // The show is marked modified only if some routing call reported more than zero changes.
      if (routedAny) m_workspace?.MarkShowModified?.Invoke();
      OnPropertyChanged(nameof(RequiredCount));
      OnPropertyChanged(nameof(ReadyCount));
      OnPropertyChanged(nameof(NeedsSetupCount));
      OnPropertyChanged(nameof(MismatchCount));
      OnPropertyChanged(nameof(OfflineCount));
      OnPropertyChanged(nameof(WaitingCount));
      // Keeps an open link or manual pane in step with the new gateway data.
      if (PaneMode == ProjectPaneMode.Link) RefreshCandidates();
      if (PaneMode == ProjectPaneMode.Manual) RefreshManualChecks();
    }

    /// <summary>
    /// Chooses the main action by state: link when unseen, set up when it needs setup or
    /// mismatches, identify when ready, or open the workspace's OpenSentry action when offline.
    /// </summary>
    [RelayCommand] private void Primary()
    {
      var row = SelectedRow;
      if (row == null) return;
      switch (row.State)
      {
        case ProjectControllerState.WaitingForHardware:
        case ProjectControllerState.NotSeen: StartLink(); break;
        case ProjectControllerState.NeedsSetup:
        case ProjectControllerState.Mismatch: SetUp(); break;
        case ProjectControllerState.Ready: Identify(); break;
        case ProjectControllerState.Offline: m_workspace?.OpenSentry?.Invoke(); break;
      }
    }

    /// <summary>
    /// Chooses the alternate action: settings when waiting or ready, identify when it needs setup
    /// or mismatches, and relink when unseen or offline.
    /// </summary>
    [RelayCommand] private void Secondary()
    {
      var row = SelectedRow;
      if (row == null) return;
      switch (row.State)
      {
        case ProjectControllerState.WaitingForHardware:
        case ProjectControllerState.Ready: ShowSettings(); break;
        case ProjectControllerState.NeedsSetup:
        case ProjectControllerState.Mismatch: Identify(); break;
        case ProjectControllerState.NotSeen:
        case ProjectControllerState.Offline: StartLink(); break;
      }
    }

    [RelayCommand] private void Unlink()
    {
      var row = SelectedRow;
      if (row == null || Table == null) return;
      Table.Unlink(row.Controller);
      m_workspace?.MarkShowModified?.Invoke();
      StatusMessage = Localizer.T("ProjectControllersViewModel.Unlinked", "{0} is no longer linked to a device", row.Id);
    }
    [RelayCommand] private void Back() => PaneMode = ProjectPaneMode.Details;

    [RelayCommand]
    private void Identify()
    {
      var gateway = SelectedRow?.Gateway;
      if (gateway != null) identify(gateway);
    }
    /// <summary>
    /// Fire-and-forget "Blink" command to the device. Invalid addresses are skipped and send errors
    /// are ignored.
    /// </summary>
    private async void identify(Gateway a)
    {
      var driver = m_console?.DeviceManager?.Driver;
      if (driver == null || a == null || !IpMath.IsValidIpv4(a.Ip)) return;
      try { await driver.SendCommandAsync(a.Ip, "Blink", CancellationToken.None); } catch { }
    }
    public bool HasNoCandidates => Candidates.Count == 0;

    [RelayCommand] private void StartLink()
    {
      if (SelectedRow == null) return;
      // Resets the filter to matching models only. The explicit refresh below covers the case
      // where the flag was already false and no change handler fires.
      ShowAllUnits = false;
      RefreshCandidates();
      PaneMode = ProjectPaneMode.Link;
    }

    private void RefreshCandidates()
    {
      var row = SelectedRow;
      var table = Table;
      Candidates.Clear();
      if (row == null || table == null) { OnPropertyChanged(nameof(HasNoCandidates)); return; }
      // Considers only gateways with a non-empty normalized MAC, sorted by numeric IP. It skips
      // units claimed by another controller and, unless all units are shown, models that do not
      // match; a unit already linked to this controller is flagged.
      foreach (var gw in Gateways.Where(a => a != null && DeviceAssignmentTable.NormalizeMac(a.MacAddress).Length > 0).OrderBy(a => IpMath.ToUInt(a.Ip)))
      {
        var claimed = table.FindByMac(gw.MacAddress);
        if (claimed != null && !ReferenceEquals(claimed, row.Controller)) continue;
        if (!ShowAllUnits && !ProjectControllerModels.IsCandidate(row.Controller, gw)) continue;
        Candidates.Add(new LinkCandidateViewModel(gw, row.Id, ReferenceEquals(claimed, row.Controller), identify, choose));
      }
      OnPropertyChanged(nameof(HasNoCandidates));
    }

    private void choose(Gateway a)
    {
      var row = SelectedRow;
      if (row == null || Table == null || a == null) return;
      // Links by MAC, marks the show modified, refreshes the rows and returns to details with a
      // status.
      Table.Link(row.Controller, a.MacAddress);
      m_workspace?.MarkShowModified?.Invoke();
      Refresh();
      StatusMessage = Localizer.T("ProjectControllersViewModel.LinkedTo", "{0} is now {1}", row.Id, a.Ip);
      PaneMode = ProjectPaneMode.Details;
    }

    [RelayCommand] private void SetUp()
    {
      var row = SelectedRow;
      if (row == null) return;
      var gw = row.Gateway;
      var match = gw != null ? ProfileResolver.Shared.Resolve(gw) : null;
      // The review runs only for a supported, config-ready profile that has a config schema, and
      // it runs without being awaited. Every other case falls back to the manual settings pane.
      if (match != null && match.Level == DeviceSupportLevel.Supported && match.ConfigReady && match.Profile?.Config != null)
      {
        _ = StartReviewAsync(row, gw, match.Profile.Config);
        return;
      }
      ShowSettings();
    }

    public void Dispose()
    {
      // Safe to call more than once. After disposal, Rebuild and Refresh return at once.
      if (m_disposed) return;
      m_disposed = true;
      m_timer?.Stop();
      var table = Table;
      if (table != null) table.Changed -= onTableChanged;
      var registry = m_console?.DeviceRegistry;
      if (registry != null) registry.GatewayChanged -= onGatewayChanged;
    }

    partial void OnSelectedRowChanged(ProjectControllerRowViewModel value)
    {
      PaneMode = ProjectPaneMode.Details;
      StatusMessage = "";
      OnPropertyChanged(nameof(HasSelection));
    }

    partial void OnPaneModeChanged(ProjectPaneMode value)
    {
      OnPropertyChanged(nameof(IsDetailsPane));
      OnPropertyChanged(nameof(IsLinkPane));
      OnPropertyChanged(nameof(IsReviewPane));
      OnPropertyChanged(nameof(IsManualPane));
    }

    partial void OnShowAllUnitsChanged(bool value) => RefreshCandidates();

    partial void OnReviewProblemsChanged(string value) => OnPropertyChanged(nameof(HasReviewProblems));

    /// <summary>
    /// Each change to the static switch or the proposed IP rebuilds the review. BuildReview ignores
    /// these calls while the fields are being seeded or when the review pane is not showing.
    /// </summary>
    partial void OnUseStaticAddressChanged(bool value)
    {
      BuildReview();
      OnPropertyChanged(nameof(RestartText));
    }

    partial void OnProposedIpChanged(string value)
    {
      BuildReview();
      OnPropertyChanged(nameof(RestartText));
    }

    /// <summary>
    /// Confirming the restart can be the last condition needed, so CanApply is worked out again.
    /// </summary>
    partial void OnRestartConfirmedChanged(bool value) => updateCanApply();
  }
}
