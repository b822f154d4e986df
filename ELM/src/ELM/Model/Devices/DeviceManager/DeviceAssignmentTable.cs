/*
 * Keeps per-device assignments (position, label, zone) keyed by MAC address, and first brings
 * every address to an upper-case, colon-separated form with TryNormalizeMac, so differently
 * written addresses share one entry. Entries are created on demand by GetOrCreate. They are filled
 * singly by the setters or in bulk from comma-separated text or tuple rows. Reconcile compares
 * them with addresses found on the network, and they are exported to and reloaded from
 * AssignmentSnapshot values for storage. Import and reconcile outcomes come back in the small
 * list-holding classes declared below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELM.Model.Devices.DeviceManager
{
 public sealed class DeviceAssignmentTable
 {
  /// <summary>
  /// Ordinal comparison is enough because every key has already been normalized to one spelling.
  /// </summary>
  private readonly Dictionary<string, DeviceAssignment> m_byMac = new Dictionary<string, DeviceAssignment>(StringComparer.Ordinal);
  public int Count { get { return m_byMac.Count; } }
  public IReadOnlyCollection<DeviceAssignment> All { get { return m_byMac.Values; } }
  public IReadOnlyList<DeviceAssignment> Ordered
  {
   get
   {
    // A position of 0 means unset, so it sorts as int.MaxValue and lands after every positioned
    // entry, with ties broken by MAC; for example, positions 2, 0 and 1 come out as 1, 2, 0.
    return m_byMac.Values
     .OrderBy(a => a.Position == 0 ? int.MaxValue : a.Position)
     .ThenBy(a => a.Mac, StringComparer.Ordinal)
     .ToList();
   }
  }
  public bool TryGet(string mac, out DeviceAssignment assignment)
  {
   return m_byMac.TryGetValue(NormalizeMac(mac), out assignment);
  }
  /// <summary>
  /// The stored key and the assignment's Mac are both the normalized form, so later lookups with
  /// any spelling of the same address find this entry.
  /// </summary>
  public DeviceAssignment GetOrCreate(string mac)
  {
   var norm = NormalizeMac(mac);
   DeviceAssignment a;
   if (!m_byMac.TryGetValue(norm, out a))
   {
    a = new DeviceAssignment(norm);
    m_byMac[norm] = a;
   }

   return a;
  }
  public void SetPosition(string mac, int position)
  {
   GetOrCreate(mac).Position = position;
  }
  public void SetLabel(string mac, string label)
  {
   GetOrCreate(mac).Label = label ?? "";
  }
  public void SetZone(string mac, string zone)
  {
   GetOrCreate(mac).Zone = zone ?? "";
  }
  public void Clear()
  {
   m_byMac.Clear();
  }
  /// <summary>
  /// Each non-blank line that does not start with '#' is read as "mac,label,zone". Only valid lines
  /// use up a position, so the lines "# head", "aa-bb-cc-dd-ee-ff,Left", "junk" and
  /// "112233445566,Right,Z1" give positions 1 and 2 and record "junk" as invalid. Entries not named
  /// in the text are left as they were.
  /// </summary>
  public ImportResult ImportFromText(string text)
  {
   var result = new ImportResult();
   if (string.IsNullOrWhiteSpace(text))
   {
    return result;
   }

   var position = 0;
   // Removing CR makes CRLF and LF text split into the same lines.
   foreach (var raw in text.Replace("\r", "", StringComparison.Ordinal)
    .Split('\n'))
   {
    var line = raw.Trim();
    if (line.Length == 0 || line[0] == '#')
    {
     continue;
    }

    var cells = line.Split(',');
    var mac = TryNormalizeMac(cells[0]);
    if (mac == null)
    {
     // The untrimmed line is recorded, so the caller sees it as written.
     result.InvalidLines.Add(raw);
     continue;
    }

    position++;
    var a = GetOrCreate(mac);
    a.Position = position;
    // When the label or zone cell is absent, the existing label or zone is kept; ImportFromRows
    // instead overwrites it with an empty string.
    if (cells.Length > 1)
    {
     a.Label = cells[1].Trim();
    }

    if (cells.Length > 2)
    {
     a.Zone = cells[2].Trim();
    }

    result.Assigned++;
   }

   return result;
  }
  /// <summary>
  /// Works like ImportFromText, except that blank MACs are skipped without being recorded, and only
  /// MACs that are non-blank but invalid go into InvalidLines.
  /// </summary>
  public ImportResult ImportFromRows(IEnumerable<(string Mac, string Label, string Zone)> rows)
  {
   var result = new ImportResult();
   if (rows == null)
   {
    return result;
   }

   var position = 0;
   foreach (var row in rows)
   {
    var mac = TryNormalizeMac(row.Mac);
    if (mac == null)
    {
     if (!string.IsNullOrWhiteSpace(row.Mac))
     {
      result.InvalidLines.Add(row.Mac);
     }

     continue;
    }

    position++;
    var a = GetOrCreate(mac);
    a.Position = position;
    a.Label = row.Label?.Trim() ?? "";
    a.Zone = row.Zone?.Trim() ?? "";
    result.Assigned++;
   }

   return result;
  }
  /// <summary>
  /// Puts each stored MAC into Matched or MissingFromNetwork, and puts each discovered MAC with no
  /// entry into Unlisted. Discovered values that do not normalize become empty and are dropped, and
  /// duplicates collapse in the set.
  /// </summary>
  public ReconcileResult Reconcile(IEnumerable<string> discoveredMacs)
  {
   var seen = new HashSet<string>(
    (discoveredMacs ?? Enumerable.Empty<string>())
    .Select(NormalizeMac)
    .Where(m => m.Length > 0),
    StringComparer.Ordinal);
   var result = new ReconcileResult();
   foreach (var mac in m_byMac.Keys)
   {
    if (seen.Contains(mac))
    {
     result.Matched.Add(mac);
    } else
    {
     result.MissingFromNetwork.Add(mac);
    }
   }

   foreach (var mac in seen)
   {
    if (!m_byMac.ContainsKey(mac))
    {
     result.Unlisted.Add(mac);
    }
   }

   return result;
  }
  /// <summary>
  /// The rows come in the dictionary's enumeration order, not in position order; use Ordered for
  /// display order.
  /// </summary>
  public IReadOnlyList<AssignmentSnapshot> Snapshot()
  {
   return m_byMac.Values
    .Select(a => new AssignmentSnapshot(a.Mac, a.Position, a.Label, a.Zone))
    .ToList();
  }
  /// <summary>
  /// Replaces the whole table. Rows whose MAC does not normalize are dropped, and a later row with
  /// the same normalized MAC overwrites an earlier one.
  /// </summary>
  public void LoadSnapshot(IEnumerable<AssignmentSnapshot> rows)
  {
   m_byMac.Clear();
   if (rows == null)
   {
    return;
   }

   foreach (var row in rows)
   {
    var mac = TryNormalizeMac(row.Mac);
    if (mac == null)
    {
     continue;
    }

    m_byMac[mac] = new DeviceAssignment(mac)
    {
    Position = row.Position,
     Label = row.Label ?? "",
     Zone = row.Zone ?? ""
    };
   }
  }
  public static string NormalizeMac(string mac)
  {
   return TryNormalizeMac(mac) ?? "";
  }
  /// <summary>
  /// Keeps only the hex digits and requires exactly twelve of them. For example,
  /// "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF", while eleven or thirteen digits give null.
  /// </summary>
  public static string TryNormalizeMac(string mac)
  {
   if (string.IsNullOrWhiteSpace(mac))
   {
    return null;
   }

   var hex = new StringBuilder(12);
   foreach (var c in mac)
   {
    if (Uri.IsHexDigit(c))
    {
     hex.Append(char.ToUpperInvariant(c));
    }
   }

   if (hex.Length != 12)
   {
    return null;
   }

   var sb = new StringBuilder(17);
   for (var i = 0; i < 12; i += 2)
   {
    if (i > 0)
    {
     sb.Append(':');
    }

    sb.Append(hex[i]).Append(hex[i + 1]);
   }

   return sb.ToString();
  }
 }
 public sealed class ImportResult
 {
  public int Assigned { get; set; }
  public List<string> InvalidLines { get; } = new List<string>();
 }
 public sealed class ReconcileResult
 {
  public List<string> Matched { get; } = new List<string>();
  public List<string> MissingFromNetwork { get; } = new List<string>();
  public List<string> Unlisted { get; } = new List<string>();
 }

 public readonly struct AssignmentSnapshot
 {
  public AssignmentSnapshot(string mac, int position, string label, string zone)
  {
   Mac = mac;
   Position = position;
   Label = label;
   Zone = zone;
  }

  public string Mac { get; }
  public int Position { get; }
  public string Label { get; }
  public string Zone { get; }
 }
}
