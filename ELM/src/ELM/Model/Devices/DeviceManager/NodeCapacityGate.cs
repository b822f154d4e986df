namespace ELM.Model.Devices.DeviceManager{
/// <summary>The scanner-node cap. Changed or warning rows beyond maxNodes become OverCapacity ; maxNodes&lt;0 = unlimited.</summary>
public static class NodeCapacityGate
{public const string CapFieldId = "license_node_cap" ;
 public static void Apply(ValidatedPlan plan , int maxNodes)
 {if (plan?.Devices == null || maxNodes < 0) return ;
  int kept = 0 ;
  foreach (var d in plan.Devices)
  {if (d == null) continue ;
   // A validated plan marks its changed rows Ready, an unvalidated one ChangedOk; both count.
   if (d.Verdict != RowVerdict.ChangedOk && d.Verdict != RowVerdict.Ready && d.Verdict != RowVerdict.Warning) continue ;
   // The first maxNodes changed or warning rows, in plan order, are kept; with maxNodes 0 every
   // such row becomes OverCapacity.
   if (kept < maxNodes) { kept++ ; continue ; }
   d.Changes.Add(new FieldChange { FieldId = CapFieldId , Label = CapFieldId , IsChange = false , Severity = Severity.Warn ,
    Message = awe.jlw(7086) + maxNodes + awe.jlw(7160)}) ;
   d.Verdict = RowVerdict.OverCapacity ;}
  // Counts must be recomputed because verdicts changed above.
  plan.RecomputeCounts() ;}}}
