/*
 * Drives the review, apply and manual-settings panes for the selected project controller.
 * StartReviewAsync reads the device's current config and proposes a network. It then hands off to
 * BuildReview, which turns a one-device plan into change rows, problem notes and the CanApply
 * flag. Apply queues that validated plan and reacts to each transaction's status changes.
 * ShowSettings fills the port rows and network text for devices set by hand, and
 * RefreshManualChecks compares live status against the expected universes. The review state is
 * shared with the main part of the class: the token, the current config, the plan and the building
 * flag.
 */
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using CommunityToolkit.Mvvm.Input;
using static ELM.Model.StripFixture;
using ELM.Model.Transactions;
using ELM.View;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ELM.ViewModel.DeviceManager
{
  public partial class ProjectControllersViewModel
  {
    /// <summary>
    /// Computed from ReviewProblems, so it is raised by hand wherever the problems text is rebuilt;
    /// a true value blocks CanApply.
    /// </summary>
    public bool HasReviewProblems => ReviewProblems.Length > 0;
    /// <summary>
    /// The address argument is empty when the static address is off; the main part re-raises this
    /// text whenever UseStaticAddress or ProposedIp changes.
    /// </summary>
    public string RestartText => Localizer.T("ProjectControllersViewModel.RestartInstructions", "Just after sending, {0} restarts. Switch the network or adapter, then reload."
      , UseStaticAddress ? ProposedIp : "");

    /// <summary>
    /// Opens the review pane in a loading state, reads the live config, works out a proposed
    /// address and then builds the review once. If the read fails or times out, a schema-default
    /// state is used and a note is shown.
    /// </summary>
    private async Task StartReviewAsync(ProjectControllerRowViewModel row, Gateway gw, DeviceConfigSchema schema)
    {
      // Each call takes a new token. A slower earlier read that finishes after a newer review has
      // started is then dropped by the check after the await.
      int token = ++m_reviewToken;
      // Everything is cleared before awaiting, so the pane never shows change rows, problems or a
      // confirmed restart left over from an earlier review.
      PaneMode = ProjectPaneMode.Review;
      IsReviewLoading = true;
      ReviewChanges.Clear();
      ReviewNote = "";
      ReviewProblems = "";
      ReviewSummary = "";
      RestartConfirmed = false;
      CanApply = false;
      DeviceConfigState current = null;
      try
      {
        IDeviceConfigDriver driver = m_console?.DeviceManager?.Driver;
        if (driver != null)
        {
          // Caps the read at six seconds. A cancellation or any other exception lands in the catch
          // and leaves current null.
          using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(6));
          var read = await driver.ReadConfigAsync(gw.Ip, ct.Token);
          current = DeviceConfigState.Parse(read, schema);
        }
      }
      catch { current = null; }
      // Stops here if another review began or the user picked a different row while the read was
      // running.
      if (token != m_reviewToken || SelectedRow != row) return;
      if (current == null) { current = new DeviceConfigState(schema); ReviewNote = Localizer.T("ProjectControllersViewModel.ReviewNoConfig", "Config not read"); }
      m_reviewCurrent = current;
      var (subnets, localIp) = AutoConfigViewModel.ResolveNetworkFor(m_console, gw);
      m_reviewSubnets = subnets ?? Array.Empty<IpSubnet>();
      m_reviewNic = localIp ?? "";
      // The device counts as already static only when useStaticIP holds exactly "1"; a missing key
      // or any other value means not static.
      bool staticNow = current.Device.TryGetValue("useStaticIP", out var statL) && statL == "1";
      // Every other gateway's address is passed to the planner; this gateway is excluded by
      // reference, not by IP.
      var others = Gateways.Where(a => !ReferenceEquals(a, gw)).Select(a => a.Ip);
      var proposed = ProjectControllerPlanner.ProposeNetwork(row.Controller, gw, staticNow, m_reviewSubnets, others);
      // The netmask comes from the proposal if there is one, else from the device's current
      // netmask, else it is empty.
      m_reviewNetmask = proposed?.Netmask ?? (current.Device.TryGetValue("netmask", out var m) ? m : "");
      // Setting ProposedIp and UseStaticAddress fires their change handlers, which call
      // BuildReview. This flag makes those calls return early, so the review is built exactly
      // once, after loading clears.
      m_buildingReview = true;
      ProposedIp = proposed?.Ip ?? gw.Ip;
      UseStaticAddress = proposed != null && (staticNow || !string.Equals(proposed.Ip, gw.Ip, StringComparison.Ordinal));
      m_buildingReview = false;
      IsReviewLoading = false;
      BuildReview();
    }

    /// <summary>
    /// Rebuilds the review from the current ProposedIp and UseStaticAddress, so edits in the pane
    /// recompute changes, problems and CanApply.
    /// </summary>
    private void BuildReview()
    {
      // Skipped while the fields are being seeded, outside the review pane, or before the config
      // read has finished.
      if (m_buildingReview || PaneMode != ProjectPaneMode.Review || IsReviewLoading) return;
      var row = SelectedRow;
      var gw = row?.Gateway;
      var svc = m_console?.DeviceManager;
      ReviewChanges.Clear();
      m_reviewPlan = null;
      // With nothing to plan, m_reviewPlan stays null and updateCanApply turns CanApply off.
      if (row == null || gw == null || svc == null || m_reviewCurrent == null)
      {
        updateCanApply();
        return;
      }
      ProjectControllerNetwork network = null;
      var notes = new List<string>();
      // An invalid address leaves network null and adds a note. Because of that note,
      // HasReviewProblems is true and Apply stays disabled until the address is fixed.
      if (UseStaticAddress)
      {
        if (IpMath.IsValidIpv4(ProposedIp))
          network = new ProjectControllerNetwork { Ip = ProposedIp.Trim(), Netmask = m_reviewNetmask };
        else notes.Add(Localizer.T("ProjectControllersViewModel.ReviewBadIp", "{0} is not an IP address"
          , ProposedIp));
      }
      // Describes the gateway as the device for this controller: it uses the normalized MAC, is
      // marked supported, and takes its port count from the config schema.
      var selected = new SelectedDevice
      {
        Device = gw,
        Position = row.Controller.Position,
        Label = row.Controller.Name,
        Mac = DeviceAssignmentTable.NormalizeMac(gw.MacAddress),
        Support = DeviceSupportLevel.Supported,
        PortCount = m_reviewCurrent.Schema.PortCount
      };
      var dp = ProjectControllerPlanner.Build(row.Controller, selected, m_reviewCurrent, network, out var planNotes);
      notes.AddRange(planNotes);
      var plan = new Plan(); plan.Devices.Add(dp);
      // Validates against all known gateways. Both lambdas ignore their device argument and return
      // the subnets and local adapter address captured by StartReviewAsync.
      var validated = PlanValidator.ValidatePerDevice(plan, Gateways, _ => m_reviewSubnets, false, _ => m_reviewNic);
      // The capacity gate can set the device's verdict to OverCapacity, which is turned into a
      // note below.
      NodeCapacityGate.Apply(validated, svc.NodeCapValue());
      m_reviewPlan = validated;
      var row0 = validated.Devices.FirstOrDefault();
      var changes = row0?.Changes ?? new List<FieldChange>();
      foreach (var change in changes)
      {
        // Only real changes become rows. Any entry with a non-Ok severity and a message also
        // becomes a problem note, even if it is not a change.
        if (change.IsChange) ReviewChanges.Add(new ReviewChangeRow(labelFor(row0.Schema, change), change.CurrentDisplay, change.ProposedDisplay));
        if (change.Severity != Severity.Ok && !string.IsNullOrEmpty(change.Message)) notes.Add(change.Message);
      }
      if (row0?.Verdict == RowVerdict.OverCapacity) notes.Add(Localizer.T("ProjectControllersViewModel.ReviewOverCapacity", "over the node limit"));
      // Distinct drops repeated messages, so one issue reported by both the planner and the
      // validator appears once.
      ReviewProblems = string.Join(Environment.NewLine, notes.Distinct());
      ReviewNeedsRestart = row0?.NetworkChanged == true;
      var n = ReviewChanges.Count;
      ReviewSummary = n == 0 ? Localizer.T("ProjectControllersViewModel.ReviewDefaults", "Defaults applied")
        : Localizer.T("ProjectControllersViewModel.ReviewSummary", "{0} change(s)", n);
      // Raised by hand because assigning an unchanged ReviewProblems string does not fire its
      // change handler.
      OnPropertyChanged(nameof(HasReviewProblems));
      updateCanApply();
    }

    /// <summary>
    /// Turns a field id into a display label. Any bracket suffix is cut off before the schema
    /// lookup. Example: "pixelCount[2]" looks up "pixelCount", and PortIndex 0 adds "(port 1)". An
    /// id starting with '[' or unknown to the schema is shown as is.
    /// </summary>
    private static string labelFor(DeviceConfigSchema schema, FieldChange change)
    {
      var id = change.FieldId ?? "";
      var bracket = id.IndexOf('[', StringComparison.Ordinal);
      var field = schema?.Field(bracket > 0 ? id[..bracket] : id);
      var name = field != null ? Localizer.T(field.LabelKey, field.DisplayHeader) : id;
      return change.PortIndex == null ? name : name + " (" + Localizer.T("ProjectControllersViewModel.ReviewPort", "port {0}", change.PortIndex.Value + 1) + ")";
    }

    /// <summary>
    /// Apply is allowed only when there is a plan, no problem notes, a ChangedOk or Warning
    /// verdict, and the restart is confirmed if the network changes.
    /// </summary>
    private void updateCanApply()
    {
      var validated = m_reviewPlan;
      var dp = validated == null ? null : validated.Devices.FirstOrDefault();
      CanApply = dp != null && !HasReviewProblems
        && (dp.Verdict == RowVerdict.ChangedOk || dp.Verdict == RowVerdict.Warning)
        && (!ReviewNeedsRestart || RestartConfirmed);
      // Makes the bound Apply button re-query CanExecute now that CanApply may have changed.
      ApplyCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
      var row = SelectedRow;
      var svc = m_console?.DeviceManager;
      // Rechecks CanApply, because the command can be run directly and state may have moved on
      // since the button was enabled.
      if (row == null || svc == null || m_reviewPlan == null || !CanApply) return;
      var records = PlanApplier.Apply(m_reviewPlan, svc, true);
      // If no records come back, or any record is null, only a status is shown; the controller's
      // address and the show are left unchanged.
      if (records.Count == 0 || records.Any(r => r == null))
      {
        StatusMessage = Localizer.T("ProjectControllersViewModel.ApplyNothingQueued", "Nothing queued");
        return;
      }
      var controller = row.Controller;
      // Stores the static address on the controller only after the plan has been queued.
      if (UseStaticAddress) controller.AssignedIp = ProposedIp.Trim();
      m_workspace?.MarkShowModified?.Invoke();
      // Watches each queued transaction. On success an sACN controller is marked done, and both
      // success and failure trigger a Refresh on the UI thread.
      foreach (var record in records)
        record.PropertyChanged += (_, e) =>
        {
          if (e.PropertyName != nameof(TransactionRecord.Status)) return;
          // Reads the status at event time, before marshalling, so the UI action acts on that
          // value even if it changes again before it runs.
          var status = record.Status;
          runOnUi(() =>
          {
            if (status == TransactionStatus.Succeeded && controller.Protocol == EDMXUniverseType.sACN) controller.MarkedDone = true;
            if (status == TransactionStatus.Succeeded || status == TransactionStatus.Failed) Refresh();
          });
        };
      StatusMessage = ReviewNeedsRestart
        ? Localizer.T("ProjectControllersViewModel.ApplyQueuedRestart", "{0} queued - it restarts on {1}", row.Id, ProposedIp)
        : Localizer.T("ProjectControllersViewModel.ApplyQueued", "{0} queued", row.Id);
      PaneMode = ProjectPaneMode.Details;
    }

    [RelayCommand]
    private void OpenQueue()
    {
      if (m_workspace != null) m_workspace.SelectedTab = 3;
    }
    [RelayCommand]
    private void ShowSettings()
    {
      var row = SelectedRow;
      if (row == null) return;
      var controller = row.Controller;
      ManualPorts.Clear();
      // Lists one row per output, sorted by output number. Output 0 or below, an empty channel
      // order and a zero bit depth each show "-", and an empty pixel IC shows "unknown".
      foreach (var output in controller.Outputs.OrderBy(a => a.Output))
        ManualPorts.Add(new ManualPortRow(output.Output > 0 ? output.Output.ToString(CultureInfo.CurrentCulture) : "-", output.PixelIc.Length > 0 ? ProjectControllerModels.PixelTypeLabel(output.PixelIc, output.BitDepth) : Localizer.T("ProjectControllersViewModel.PixelUnknown", "unknown"), output.PixelCount.ToString("N0", CultureInfo.CurrentCulture), ProjectControllerStatusEvaluator.FormatRanges(output.Universes), output.ChannelOrder.Length > 0 ? output.ChannelOrder : "-", output.BitDepth > 0 ? output.BitDepth.ToString(CultureInfo.CurrentCulture) + "-bit" : "-", output.StringCount.ToString(CultureInfo.CurrentCulture)));
      // The intro text says whether these settings were sent over the network or must be entered
      // on the device itself.
      var autoConfig = ProjectControllerModels.CanConfigure(controller);
      ManualIntro = autoConfig ? Localizer.T("ProjectControllersViewModel.ManualIntroAuto", "Settings we sent to this device") : Localizer.T("ProjectControllersViewModel.ManualIntroManual", "This {0} does not take settings over the network. Set these on the device itself.", ProjectControllerModels.DisplayModel(controller));
      var protocol = controller.Protocol == EDMXUniverseType.sACN ? "sACN" : "Art-Net";
      var gw = row.Gateway;
      ProjectControllerNetwork proposed = null;
      // The proposal here always assumes the device is not static yet. Without a linked gateway,
      // the text falls back to "address as found".
      if (gw != null)
      {
        var (subnets, nic) = AutoConfigViewModel.ResolveNetworkFor(m_console, gw);
        proposed = ProjectControllerPlanner.ProposeNetwork(controller, gw, false, subnets, Gateways.Where(x => !ReferenceEquals(x, gw)).Select(x => x.Ip));
      }
      ManualNetwork = proposed != null
        ? Localizer.T("ProjectControllersViewModel.ManualNetworkStatic", "{0}, static IP {1}, mask {2}", protocol, proposed.Ip, proposed.Netmask)
        : Localizer.T("ProjectControllersViewModel.ManualNetworkAddress", "{0}, address as found", protocol);
      RefreshManualChecks();
      PaneMode = ProjectPaneMode.Manual;
    }

    private void RefreshManualChecks()
    {
      var row = SelectedRow;
      ManualChecks.Clear();
      if (row == null) return;
      // The mark-done label is set before the early returns below, so it stays current even when
      // no checks are shown.
      MarkDoneText = row.Controller.MarkedDone ? Localizer.T("ProjectControllersViewModel.MarkNotDone", "Mark as not live") : Localizer.T("ProjectControllersViewModel.MarkDone", "Mark as live");
      var controller = row.Controller;
      var status = ProjectControllerStatusEvaluator.Evaluate(controller, Gateways);
      // With no gateway or no hardware yet, only the verdict is shown and the check list stays
      // empty.
      if (status.Gateway == null || status.State == ProjectControllerState.WaitingForHardware)
      {
        ManualVerdict = Localizer.T("ProjectControllersViewModel.NotOnNetworkYet", "Not on the network yet");
        ManualVerdictOk = false;
        return;
      }
      if (status.State == ProjectControllerState.Offline || status.State == ProjectControllerState.NotSeen)
      {
        ManualVerdict = Localizer.T("ProjectControllersViewModel.NotRespondingNow", "Not responding just now");
        ManualVerdictOk = false;
        return;
      }
      if (status.IpMismatch != null) ManualChecks.Add(new ManualCheckRow(ManualCheckKind.Bad, "IP address", Localizer.T("ProjectControllersViewModel.CheckAddressValue", "at {0}, expected {1}", status.IpMismatch
        , controller.AssignedIp)));
      // A set of the universes reported missing, for fast lookup per output.
      var missing = new HashSet<int>(status.MissingUniverses);
      // Outputs with no universes get no row.
      foreach (var output in controller.Outputs.OrderBy(a => a.Output).Where(a => a.Universes.Count > 0))
      {
        var label = output.Output > 0 ? Localizer.T("ProjectControllersViewModel.CheckPort", "Port {0}", output.Output) : Localizer.T("ProjectControllersViewModel.CheckUniverses", "Universes");
        // When universes could not be checked, each output gets an Unknown row instead of a pass
        // or a fail.
        if (!status.UniversesChecked)
        {
          ManualChecks.Add(new ManualCheckRow(ManualCheckKind.Unknown, label, Localizer.T("ProjectControllersViewModel.CheckRangeNotReadableHere", "{0} (not readable here)"
            , ProjectControllerStatusEvaluator.FormatRanges(output.Universes))));
          continue;
        }
        // Keeps only this output's missing universes. Example: an output with universes 1–4 and
        // {3} missing gives a Bad row for "3 not received".
        var hit = output.Universes.Where(missing.Contains).ToList();
        ManualChecks.Add(hit.Count == 0
          ? new ManualCheckRow(ManualCheckKind.Ok, label, Localizer.T("ProjectControllersViewModel.CheckRangeOk", "{0} received", ProjectControllerStatusEvaluator.FormatRanges(output.Universes)))
          : new ManualCheckRow(ManualCheckKind.Bad, label, Localizer.T("ProjectControllersViewModel.CheckRangeLost", "{0} not received", ProjectControllerStatusEvaluator.FormatRanges(hit))));
      }
      // The power row is always Unknown and never counts as a problem.
      ManualChecks.Add(new ManualCheckRow(ManualCheckKind.Unknown, Localizer.T("ProjectControllersViewModel.CheckPowerLabel", "Power"), Localizer.T("ProjectControllersViewModel.CheckPowerValue", "Check the device's own display")));
      var bad = ManualChecks.Count(a => a.Kind == ManualCheckKind.Bad);
      // The verdict is good only when no row is Bad and the universes were actually checked.
      // Otherwise it shows the problem count, or "Checking".
      ManualVerdictOk = bad == 0 && status.UniversesChecked;
      ManualVerdict = bad > 0 ? Localizer.T("ProjectControllersViewModel.CheckVerdictBad", "{0} problem(s)", bad)
        : status.UniversesChecked ? Localizer.T("ProjectControllersViewModel.CheckVerdictOk", "{0} is receiving it", row.Id)
          : Localizer.T("ProjectControllersViewModel.CheckVerdictUnchecked", "Checking");
    }

    [RelayCommand]
    private void CheckAgain()
    {
      // Asks the workspace to poll before re-evaluating, so the checks can pick up fresh gateway
      // data.
      m_workspace?.Poll();
      Refresh();
      RefreshManualChecks();
    }

    [RelayCommand]
    private void ToggleMarkedDone()
    {
      var controller = SelectedRow?.Controller;
      if (controller == null) return;
      // Flips the flag, marks the show modified, then refreshes the rows and the manual check list
      // to match.
      controller.MarkedDone = !controller.MarkedDone;
      m_workspace?.MarkShowModified?.Invoke();
      Refresh();
      RefreshManualChecks();
    }

    [RelayCommand]
    private void OpenWebPage()
    {
      var gw = SelectedRow?.Gateway;
      // Opens the device's page in the default browser only for a valid IPv4 address. Launch
      // errors are ignored.
      if (gw == null || !IpMath.IsValidIpv4(gw.Ip)) return;
      try { Process.Start(new ProcessStartInfo($"http://{gw.Ip}/") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Builds plain text from ManualNetwork and ManualPorts. It reflects whatever ShowSettings last
    /// filled in for the pane.
    /// </summary>
    public string SettingsText()
    {
      var row = SelectedRow;
      if (row == null) return "";
      var sb = new StringBuilder();
      sb.Append(row.Id).Append(" ").Append(row.Name).Append(" - ").Append(row.Model).AppendLine();
      sb.AppendLine(ManualNetwork);
      foreach (var p in ManualPorts)
        sb.Append(Localizer.T("ProjectControllersViewModel.ManualPortFormat", "port {0}", p.Port))
          .Append(": ").Append(p.PixelType).Append(", ").Append(p.Pixels).Append(" pixels, ")
          .Append(Localizer.T("ProjectControllersViewModel.ManualUniverseFormat", "universes {0}", p.Universes)).Append(", ")
          .Append(p.Order).Append(", ").AppendLine(p.Depth);
      return sb.ToString();
    }

    [RelayCommand]
    private void CopySettings()
    {
      try
      {
        // If setting the clipboard throws, the exception is swallowed and no status is shown;
        // "Copied" appears only on success.
        System.Windows.Clipboard.SetText(SettingsText());
        StatusMessage = Localizer.T("ProjectControllersViewModel.Copied", "Copied");
      }
      catch { }
    }
  }
}
