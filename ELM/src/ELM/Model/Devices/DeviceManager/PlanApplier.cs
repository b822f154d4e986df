/*
 * Turns a validated plan into queued config transactions, one per row that is not blocked,
 * unsupported or over capacity; warning rows are included only when includeWarnings is set. Rows
 * lacking state or a device, or whose current-to-proposed diff is empty, queue nothing, and
 * records come back in row order.
 */
using System.Collections.Generic;
using ELM.Model.Transactions;

namespace ELM.Model.Devices.DeviceManager{public static class PlanApplier{public static IReadOnlyList<TransactionRecord> Apply(ValidatedPlan plan , DeviceManagerService service , bool includeWarnings)
{var queued = new List<TransactionRecord> () ;
if (plan?.Devices == null || service == null) return queued ;
foreach (var d in plan.Devices)
{if (d.Verdict == RowVerdict.Blocked || d.Verdict == RowVerdict.Unsupported || d.Verdict == RowVerdict.OverCapacity) continue ;
if (d.Verdict == RowVerdict.Warning && !includeWarnings) continue ;
if (d.Current == null || d.Proposed == null || d.Device?.Device == null) continue ;
bool needsRestart ; var diff = d.Current.DiffTo(d.Proposed , out needsRestart) ;
if (diff.Count == 0) continue ;
queued.Add(service.EnqueueConfig(d.Device.Device.Key , d.Device.Device.Ip , diff , needsRestart)) ;}
return queued;}
}
}
