/*
 * Holds one device's setting values in display form: one dictionary for device-wide fields and one
 * dictionary per port, all keyed by field Id. Parse fills a state from the raw wire dictionary,
 * and Clone gives an independent copy to edit. DiffTo compares the current state with a proposed
 * one and yields only the changed wire entries. IP fields are kept in dotted form inside the state
 * and converted to and from the wire form through StormConfigCodec.
 */
using System;
using System.Collections.Generic;

namespace ELM.Model.Devices.DeviceManager
{
 public sealed class DeviceConfigState
 {
  /// <summary>
  /// An empty map shared by states that were not built from a wire dictionary.
  /// </summary>
  private static readonly IReadOnlyDictionary<string, string> EmptyRaw = new Dictionary<string, string>(0);
  public DeviceConfigSchema Schema { get; }
  public Dictionary<string, string> Device { get; }
  public List<Dictionary<string, string>> Ports { get; }
  /// <summary>
  /// Parse keeps the dictionary it was given here by reference.
  /// </summary>
  public IReadOnlyDictionary<string, string> Raw { get; private set; }
  /// <summary>
  /// A null schema becomes an empty one, and a negative PortCount gives no ports. Every field then
  /// starts at its normalized default.
  /// </summary>
  public DeviceConfigState(DeviceConfigSchema schema)
  {
   Schema = schema ?? new DeviceConfigSchema();
   Device = new Dictionary<string, string>(StringComparer.Ordinal);
   Ports = new List<Dictionary<string, string>>();
   var n = Math.Max(0, Schema.PortCount);
   for (var i = 0; i < n; i++)
   {
    Ports.Add(new Dictionary<string, string>(StringComparer.Ordinal));
   }

   Raw = EmptyRaw;
   ResetDefaults();
  }
  private void ResetDefaults()
  {
   foreach (var fld in Schema.DeviceFields)
   {
    Device[fld.Id] = Norm(fld, fld.Default);
   }

   foreach (var port in Ports)
   {
    foreach (var fld in Schema.PortFields)
    {
     port[fld.Id] = Norm(fld, fld.Default);
    }
   }
  }
  /// <summary>
  /// A device field whose key is missing falls back to its default. A device field whose key is
  /// present but empty keeps the empty value.
  /// </summary>
  public static DeviceConfigState Parse(IReadOnlyDictionary<string, string> dict, DeviceConfigSchema schema)
  {
   var st = new DeviceConfigState(schema);
   if (dict == null)
   {
    return st;
   }

   st.Raw = dict;
   // Returns null for a missing key, so a missing key can be told apart from an empty value.
   string G(string k)
   {
    return dict.TryGetValue(k, out var v) ? v : null;
   }

   foreach (var f in st.Schema.DeviceFields)
   {
    var wire = G(f.WireKey);
    st.Device[f.Id] = wire == null ? Norm(f, f.Default) : Norm(f, wire);
   }

   foreach (var f in st.Schema.PortFields)
   {
    if (f.Indexed)
    {
     for (var p = 0; p < st.Ports.Count; p++)
     {
      // Port index 0 of an indexed field with WireKey "univ" reads the key "univ1".
      var v = G(f.WireKey + (p + 1));
      st.Ports[p][f.Id] = v == null ? Norm(f, f.Default) : Norm(f, v);
     }
    } else
    {
     var sq = G(f.WireKey) ?? "";
     // One wire value holds every port. It is split into Ports.Count cells, and an empty cell
     // falls back to the default.
     var cells = StormConfigCodec.SplitPerPort(sq, st.Ports.Count);
     for (var p = 0; p < st.Ports.Count; p++)
     {
      var v = cells[p];
      st.Ports[p][f.Id] = string.IsNullOrEmpty(v) ? Norm(f, f.Default) : Norm(f, v);
     }
    }
   }

   return st;
  }

  /// <summary>
  /// The constructor fills defaults that are then overwritten. The dictionaries are copied, so
  /// edits to the clone leave this state untouched, but Raw is shared by reference.
  /// </summary>
  public DeviceConfigState Clone()
  {
   var c = new DeviceConfigState(Schema)
   {
    Raw = Raw
   };
   c.Device.Clear();
   foreach (var kv in Device)
   {
    c.Device[kv.Key] = kv.Value;
   }

   for (var p = 0; p < Ports.Count && p < c.Ports.Count; p++)
   {
    c.Ports[p].Clear();
    foreach (var kv in Ports[p])
    {
     c.Ports[p][kv.Key] = kv.Value;
    }
   }

   return c;
  }
  /// <summary>
  /// Values are compared in display form and emitted in wire form, and read-only fields are
  /// skipped. requiresReboot is set when a changed device-wide field or a changed packed per-port
  /// field is marked Network. Indexed per-port changes do not set it.
  /// </summary>
  public IReadOnlyList<KeyValuePair<string, string>> DiffTo(DeviceConfigState proposed, out bool requiresReboot)
  {
   var delta = new List<KeyValuePair<string, string>>();
   requiresReboot = false;
   if (proposed == null)
   {
    return delta;
   }

   foreach (var f in Schema.Fields)
   {
    if (f.ReadOnly)
    {
     continue;
    }

    if (!f.PerPort)
    {
     var cur = Get(Device, f.Id);
     var next = Get(proposed.Device, f.Id);
     if (!string.Equals(cur, next, StringComparison.Ordinal))
     {
      delta.Add(KV(f.WireKey, Wire(f, next)));
      if (f.Network)
      {
       requiresReboot = true;
      }
     }

     continue;
    }

    if (!f.Indexed)
    {
     // If any port differs, the whole packed value is sent with every cell. With 4 ports and only
     // port 2 changed, one entry holding all four cells is produced.
     bool diff = false;
     var cells = new string[Ports.Count];
     for (var p = 0; p < Ports.Count; p++)
     {
      // Ports beyond the proposed state's port count are sent as empty cells.
      var next = p < proposed.Ports.Count ? Get(proposed.Ports[p], f.Id) : "";
      cells[p] = Wire(f, next);
      if (!string.Equals(Get(Ports[p], f.Id), next, StringComparison.Ordinal))
      {
       diff = true;
      }
     }

     if (diff)
     {
      delta.Add(KV(f.WireKey, StormConfigCodec.JoinPerPort(cells)));
      if (f.Network)
      {
       requiresReboot = true;
      }
     }
    } else
    {
     for (var p = 0; p < Ports.Count; p++)
     {
      var cur = Get(Ports[p], f.Id);
      var next = p < proposed.Ports.Count ? Get(proposed.Ports[p], f.Id) : "";
      if (!string.Equals(cur, next, StringComparison.Ordinal))
      {
       delta.Add(KV(f.WireKey + (p + 1), Wire(f, next)));
      }
     }
    }
   }

   return delta;
  }
  private static string Norm(ConfigField f, string v)
  {
   return f.IsIp ? StormConfigCodec.IpCommaToDotted(v ?? "") : (v ?? "");
  }
  private static string Wire(ConfigField f, string v)
  {
   return f.IsIp ? StormConfigCodec.IpDottedToComma(v ?? "") : (v ?? "");
  }
  /// <summary>
  /// A missing Id reads as an empty string, so a key absent from both sides does not count as a
  /// change.
  /// </summary>
  private static string Get(Dictionary<string, string> d, string id)
  {
   return d.TryGetValue(id, out var v) ? v : "";
  }
  private static KeyValuePair<string, string> KV(string k, string v)
  {
   return new KeyValuePair<string, string>(k, v);
  }
 }
}
