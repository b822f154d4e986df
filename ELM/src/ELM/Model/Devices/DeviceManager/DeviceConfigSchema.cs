/*
 * Describes a device's configurable settings in a form read with Newtonsoft.Json: a schema is a
 * list of ConfigField entries plus a port count. Each field is either device-wide or repeated per
 * port. A field carries its wire key, a type string parsed into ConfigFieldType, limits, a default
 * value and enum options. Derived properties turn these into the key actually used, the kind, the
 * display header and the option list. DeviceConfigState reads and writes device values through
 * these definitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace ELM.Model.Devices.DeviceManager
{
 /// <summary>
 /// In WireOptions, V becomes the option's wire text and N its display text.
 /// </summary>
 public sealed class ConfigEnumOption
 {
  [JsonProperty("v")]
  public int V { get; set; }
  [JsonProperty("n")]
  public string N { get; set; } = "";
 }

 public sealed class ConfigWireOption
 {
  public ConfigWireOption(string value, string display)
  {
   Value = value;
   Display = display;
  }

  public string Value { get; }
  public string Display { get; }
 }

 public sealed class ConfigField
 {
  [JsonProperty("id")]
  public string Id { get; set; }
  [JsonProperty("wire")]
  public string Wire { get; set; }
  [JsonProperty("group")]
  public string Group { get; set; }
  [JsonProperty("labelKey")]
  public string LabelKey { get; set; }
  [JsonProperty("header")]
  public string Header { get; set; }
  [JsonProperty("type")]
  public string Type { get; set; }
  [JsonProperty("perPort")]
  public bool PerPort { get; set; }
  [JsonProperty("portWire")]
  public string PortWire { get; set; }
  [JsonProperty("readOnly")]
  public bool ReadOnly { get; set; }
  [JsonProperty("network")]
  public bool Network { get; set; }
  [JsonProperty("min")]
  public int Min { get; set; }
  [JsonProperty("max")]
  public int Max { get; set; }
  [JsonProperty("default")]
  public string Default { get; set; }
  [JsonProperty("options")]
  public ConfigEnumOption[] Options { get; set; }
  [JsonProperty("visibleWhen")]
  public string VisibleWhen { get; set; }
  [JsonProperty("bulkPolicy")]
  public string BulkPolicy { get; set; }
  /// <summary>
  /// Falls back to Id when Wire is null or empty, so a field only needs a wire name when it differs
  /// from its Id.
  /// </summary>
  public string WireKey
  {
   get
   {
    if (!string.IsNullOrEmpty(Wire))
    {
     return Wire;
    }

    return Id;
   }
  }
  public ConfigFieldType Kind
  {
   get
   {
    return ParseKind(Type);
   }
  }
  public bool IsIp
  {
   get
   {
    return Kind == ConfigFieldType.Ip;
   }
  }
  /// <summary>
  /// An indexed per-port field gives each port its own key, made of WireKey plus the 1-based port
  /// number, instead of packing all ports into one value; "indexed" is matched ignoring case.
  /// </summary>
  public bool Indexed
  {
   get
   {
    return PerPort && string.Equals(PortWire, "indexed", StringComparison.OrdinalIgnoreCase);
   }
  }
  public string DisplayHeader
  {
   get
   {
    if (!string.IsNullOrEmpty(Header))
    {
     return Header;
    }

    return Humanize(Id);
   }
  }
  /// <summary>
  /// A new list is built on every read. V is formatted in the invariant culture, so an option with
  /// V = 3 has the wire value "3".
  /// </summary>
  public IReadOnlyList<ConfigWireOption> WireOptions
  {
   get
   {
    return (Options ?? Array.Empty<ConfigEnumOption>())
     .Select(o => new ConfigWireOption(o.V.ToString(CultureInfo.InvariantCulture), o.N))
     .ToList();
   }
  }
  /// <summary>
  /// Splits on underscores, capitalizes each part and then restores known acronyms. For example,
  /// "sacn_universe" becomes "Sacn Universe" and then "sACN Universe", and "dhcp_mode" becomes
  /// "DHCP Mode". The replacements also apply inside longer words.
  /// </summary>
  private static string Humanize(string id)
  {
   if (string.IsNullOrEmpty(id))
   {
    return "";
   }

   var parts = id.Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1));
   var s = string.Join(" ", parts);
   return s.Replace("Dmx", "DMX", StringComparison.Ordinal).Replace("Sacn", "sACN", StringComparison.Ordinal).Replace("Mac", "MAC", StringComparison.Ordinal).Replace("Dhcp", "DHCP", StringComparison.Ordinal);
  }
  /// <summary>
  /// The type is trimmed and lower-cased before matching, so " IP " gives Ip. Null or any unknown
  /// type falls through to String.
  /// </summary>
  public static ConfigFieldType ParseKind(string t)
  {
   switch ((t ?? "").Trim().ToLowerInvariant())
   {
    case "bool":
    {
     return ConfigFieldType.Bool;
    }

    case "int":
    {
     return ConfigFieldType.Int;
    }

    case "ip":
    {
     return ConfigFieldType.Ip;
    }

    case "enum":
    {
     return ConfigFieldType.Enum;
    }

    default:
    {
     return ConfigFieldType.String;
    }
   }
  }
 }

 public sealed class DeviceConfigSchema
 {
  /// <summary>
  /// The two values of the DHCP field, as PlanBuilder writes them.
  /// </summary>
  public static class IopValues
  {
   public static readonly string DhopEnable = awe.jlw(8136);
   public static readonly string DhopDisable = awe.jlw(8287);
  }

  /// <summary>
  /// Starts as an empty array, so DeviceFields and PortFields work when no fields are supplied.
  /// </summary>
  public ConfigField[] Fields { get; set; } = Array.Empty<ConfigField>();
  [JsonProperty("portCount")]
  public int PortCount { get; set; }
  public IEnumerable<ConfigField> DeviceFields
  {
   get
   {
    return Fields.Where(f => !f.PerPort);
   }
  }
  public IEnumerable<ConfigField> PortFields
  {
   get
   {
    return Fields.Where(f => f.PerPort);
   }
  }
  /// <summary>
  /// Uses exact ordinal Id matching and returns null when no field has that Id.
  /// </summary>
  public ConfigField Field(string id)
  {
   return Array.Find(Fields, f => f.Id == id);
  }
 }
}
