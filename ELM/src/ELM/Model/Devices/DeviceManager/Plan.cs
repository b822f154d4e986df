using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Devices.DeviceManager{
/// <summary>One field-level change in a device's plan row.</summary>
public sealed class FieldChange
{public string Label = "" ;
public string FieldId ;
public int? PortIndex ;
public bool IsChange ;
 public string CurrentDisplay = "" ;
 public string ProposedDisplay = "" ;
 public string Message = "" ;
public Severity Severity ;}

/// <summary>One device's plan row : current → proposed config, ordered field changes, verdict.</summary>
public sealed class DevicePlan
{public SelectedDevice Device ;
public DeviceConfigState Current ;
 public DeviceConfigState Proposed ;
 public DeviceConfigSchema Schema ;
 public RowVerdict Verdict ;
 public bool NetworkChanged ;
 public List<FieldChange> Changes = new List<FieldChange> ();
 public string CurrentIp ="";}

/// <summary>The whole suggested plan.</summary>
public sealed class Plan
{public List<DevicePlan> Devices = new List<DevicePlan> ();}

/// <summary>The validated form of a <see cref="Plan"/>, with change, warning and blocked counts.</summary>
public sealed class ValidatedPlan
{public int Changes ;
public int Warnings ;
public int Blocked ;
public IReadOnlyList<DevicePlan> Devices = new List<DevicePlan> () ;
/// <summary>
/// Warnings and over-capacity rows do not block applying; only Blocked rows do.
/// </summary>
public bool CanApply => Blocked == 0 ;
public void RecomputeCounts()
{// Over-capacity rows are excluded from the Changes count.
 // Only rows marked IsChange count, so the cap notice added to over-capacity rows is excluded
 // twice over.
 Changes = Devices.Where(a => a.Verdict != RowVerdict.OverCapacity).Sum(a => a.Changes.Count(b => b.IsChange)) ;
 Warnings = Devices.Count(a => a.Verdict == RowVerdict.Warning) ;
 Blocked = Devices.Count(a => a.Verdict == RowVerdict.Blocked) ;}}}
