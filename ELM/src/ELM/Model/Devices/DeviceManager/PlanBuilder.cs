/*
 * Builds a device plan in two passes plus an assembly step. Recipe transforms are applied to a
 * clone of each supported device's current state, universes are then allocated across the whole
 * selection in order, and finally each row lists field changes and a verdict. Devices that are
 * unsupported or lack current state become Unsupported rows in the first pass, so they come before
 * every assembled row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace ELM.Model.Devices.DeviceManager
{/// <summary>Recipe + selection + current state → Plan. Pure function of (recipe, current device state).</summary>
public static class PlanBuilder
{public static Plan Build(Recipe recipe, IReadOnlyList<SelectedDevice> selection , IReadOnlyDictionary<string, DeviceConfigState> currentByMac)
{var plan = new Plan();
if ( selection == null) selection = Array.Empty<SelectedDevice> ();
var current = new Dictionary<SelectedDevice, DeviceConfigState>();var proposed = new Dictionary<SelectedDevice, DeviceConfigState>();
// Pass 1 — per device: transforms.
foreach (var d in selection)
{if ( d.Support != DeviceSupportLevel.Supported || currentByMac == null || !currentByMac.TryGetValue(d.Mac, out var cur) || cur == null ) { plan.Devices.Add(new DevicePlan{ Device = d , Verdict = RowVerdict.Unsupported , CurrentIp = d.Device?.Ip??"" }) ; continue ;}
// Transforms go to the clone; cur stays the baseline that the diff and the field changes compare
// against.
var next = cur.Clone();
ApplyDeviceTransforms(recipe, d, next);
current[d] = cur ;proposed[d] = next ;}
// Pass 2 — universes.
if (recipe?.Universe != null) AllocateUniverses(recipe.Universe, selection, proposed);
// Assemble rows.
foreach (var d in selection)
{if (!current.TryGetValue(d, out var cur) || !proposed.TryGetValue(d, out var prop)) continue;
 var row = new DevicePlan{ Device = d , Current = cur , Proposed = prop , Schema = cur.Schema , CurrentIp = d.Device?.Ip??"" };
row.Changes = BuildFieldChanges(cur, prop, d.PortCount);
// The verdict depends only on the visible field rows, which skip read-only fields, while
// NetworkChanged comes from DiffTo's restart flag; the diff itself is discarded here.
cur.DiffTo(prop, out var needsRestart); row.NetworkChanged = needsRestart; row.Verdict = row.Changes.Count > 0 ? RowVerdict.ChangedOk : RowVerdict.NoChange;
plan.Devices.Add(row); }
return plan;}
static void ApplyDeviceTransforms(Recipe recipe, SelectedDevice d , DeviceConfigState s)
{if (recipe == null) return ;
var schema = s.Schema;
int ports = Math.Min(Math.Max(d.PortCount, 0), s.Ports.Count);
if (recipe.Ip != null)
{SetDev(s, awe.jlw(8130), recipe.Ip.Static ? awe.jlw(8287) : awe.jlw(8136));
if (recipe.Ip.Static)
{if (IpMath.TryToUInt(recipe.Ip.BaseIp, out uint baseU))
 {int every = Math.Max(1, recipe.Ip.IncrementEveryN);
  // Position is 1-based and grouped by integer division: Position 5, IncrementEveryN 2, Stride 1
  // gives (4/2)*1 = 2, so base plus two; positions below 1 act like 1.
  long offset = (long)(Math.Max(0, d.Position - 1) / every) * recipe.Ip.Stride;
  SetDev(s, awe.jlw(8116), IpMath.FromUInt((uint)((long)baseU + offset)));}
 if (!string.IsNullOrEmpty(recipe.Ip.Netmask)) SetDev(s , awe.jlw(8213) , recipe.Ip.Netmask) ;
 if (!string.IsNullOrEmpty(recipe.Ip.Gateway)) SetDev(s , awe.jlw(8219) , recipe.Ip.Gateway) ;}}
if (recipe.NameTemplate != null)
{var ip = s.Device.TryGetValue(awe.jlw(8116), out var v) ? v : "";
 SetDev(s , awe.jlw(8197) , RenderName(recipe.NameTemplate, d, ip)) ;}
foreach (var kv in recipe.PortFieldDefaults)
{var f = schema.Field(kv.Key) ; if (f == null || !f.PerPort || f.ReadOnly) continue ;
 for (int i = 0; i < ports; i++) s.Ports[i][f.Id] = kv.Value;}}
static void AllocateUniverses(UniverseRecipe u , IReadOnlyList<SelectedDevice> selection , Dictionary<SelectedDevice, DeviceConfigState> proposed)
{int uc = Math.Max(1, u.UniverseCount);
 long cursor = u.BaseUniverse ;
 foreach (var d in selection)
 {if (d.Support != DeviceSupportLevel.Supported || !proposed.TryGetValue(d, out var s)) continue;
  var schema = s.Schema;
  // Devices whose schema lacks a per-port universe field are skipped and do not advance the
  // cursor.
  var f = schema.Field(awe.jlw(8144)) ; if (f == null || !f.PerPort) continue ;
  var f2= schema.Field(awe.jlw(8230)) ;
  int ports = Math.Min(Math.Max(d.PortCount, 0), s.Ports.Count) ;
  // In PerDeviceBlock mode a device's start depends only on its position: base 1, Position 3,
  // schema PortCount 4, UniverseCount 1 gives 1+2*4*1 = 9, so its ports take 9, 10, 11 and 12.
  // Otherwise the cursor simply continues from the previous device.
  if (u.Mode == UniverseMode.PerDeviceBlock) cursor = u.BaseUniverse + (long)Math.Max(0, d.Position - 1) * Math.Max(1, schema.PortCount) * uc;
  for (int i = 0 ; i < ports ; i++)
  {s.Ports[i][f.Id] = ((int)cursor).ToString(CultureInfo.InvariantCulture) ;
   if(f2!=null && f2.PerPort) s.Ports[i][f2.Id] = uc.ToString(CultureInfo.InvariantCulture) ;
   cursor += uc;}}}
/// <summary>
/// Emits one row per changed device field and one row per differing port for indexed per-port
/// fields. Other per-port fields get a single row joining every port's display value whenever any
/// port differs.
/// </summary>
internal static List<FieldChange> BuildFieldChanges( DeviceConfigState current , DeviceConfigState proposed , int devPortsAvailable)
{var rows = new List<FieldChange>();
var schema = current.Schema;
int total = Math.Min(Math.Max(devPortsAvailable, 0), current.Ports.Count);
foreach (var f in schema.Fields)
{if (f.ReadOnly) continue ;
 if (!f.PerPort)
 {var a = Get(current.Device, f.Id);var b = Get(proposed.Device, f.Id);
  if (a != b) rows.Add(new FieldChange{ FieldId = f.Id , Label = f.LabelKey , IsChange = true ,
   CurrentDisplay = Disp(f, a) , ProposedDisplay = Disp(f, b)});}
 else if (f.Indexed)
 {for (int p = 0 ; p < total ; p++)
  {var a = Get(current.Ports[p], f.Id); var b = Get(proposed.Ports[p], f.Id);
 if (a != b) rows.Add(new FieldChange{ FieldId = f.Id+awe.jlw(8184)+p+awe.jlw(16) , Label = f.LabelKey ,
  PortIndex = p , IsChange = true , CurrentDisplay = Disp(f,a) , ProposedDisplay = Disp(f,b)});}}
else
{bool any = false; var aParts = new string[total] ; var bParts = new string[total] ;
   for (int p = 0; p < total; p++)
   {aParts[p] = Disp(f, Get(current.Ports[p], f.Id));bParts[p] = Disp(f, Get(proposed.Ports[p], f.Id));
   if (Get(current.Ports[p], f.Id) != Get(proposed.Ports[p], f.Id)) any = true;}
  if (any) rows.Add(new FieldChange{ FieldId = f.Id , Label = f.LabelKey , IsChange = true ,
   CurrentDisplay = string.Join(awe.jlw(8275), aParts) , ProposedDisplay = string.Join(awe.jlw(8275), bParts)});}}
return rows;}
static void SetDev(DeviceConfigState s, string id, string value)
{if (s.Schema.Field(id) != null) s.Device[id] = value ;}
/// <summary>
/// A missing key reads as empty, so absent and empty values compare equal.
/// </summary>
static string Get(Dictionary<string, string> d, string id) => d.TryGetValue(id, out var v) ? v : "";
static string Disp(ConfigField f, string wire)
{if (string.IsNullOrEmpty(wire)) return "";
 if (f.Kind == ConfigFieldType.Enum && f.Options != null)
 {foreach (var o in f.Options) if (o.V.ToString(CultureInfo.InvariantCulture) == wire) return o.N;}
 // Only one wire value maps to the first label; every other value, including unexpected ones,
 // shows the second.
 if (f.Kind == ConfigFieldType.Bool) return wire == awe.jlw(8001) ? awe.jlw(7190) : awe.jlw(8294) ;
 return wire ;}
public static string RenderName(string pattern, SelectedDevice d , string proposedIp)
{if (string.IsNullOrEmpty(pattern)) return "";
 string mac = HexOnly(d.Mac) ;
 // MAC hex digits are uppercased and the last four are kept, e.g. 00:1a:2b:3c:4d:5e becomes
 // 001A2B3C4D5E and then 4D5E; fewer than four digits are used whole.
 string last4 = mac.Length >= 4 ? mac.Substring(mac.Length - 4) : mac ;
 return Regex.Replace( pattern , awe.jlw(6029) , m => { string w = m.Groups[1].Value ;
  // A non-empty captured group pads the position to that group's length; an empty one prints it
  // plain.
  return w.Length > 0 ? d.Position.ToString(awe.jlw(8040) + w.Length, CultureInfo.InvariantCulture) : d.Position.ToString(CultureInfo.InvariantCulture );})
  .Replace(awe.jlw(5854), d.Label ?? "", StringComparison.Ordinal)
  .Replace(awe.jlw(5883), d.Zone ?? "", StringComparison.Ordinal)
  .Replace(awe.jlw(5918), last4 , StringComparison.Ordinal)
  .Replace(awe.jlw(8112), proposedIp ?? "", StringComparison.Ordinal);}
static string HexOnly(string s)
{if (string.IsNullOrEmpty(s)) return "" ;
 var sb = new StringBuilder(s.Length) ;
 foreach (char c in s) if (Uri.IsHexDigit(c)) sb.Append(char.ToUpperInvariant(c));return sb.ToString();}
	}
}
