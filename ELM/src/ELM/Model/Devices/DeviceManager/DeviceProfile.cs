/*
 * A JSON model of a device profile. It holds identity text, match data (ESTA code, OEM codes, a
 * model-name pattern), the port count, a firmware range, a readiness flag, the transport and the
 * configuration schema. Computed properties turn the hex strings and firmware version text into
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ELM.Model.Transactions;
using Newtonsoft.Json;

namespace ELM.Model.Devices.DeviceManager
{
 public sealed class FirmwareRangeJson
 {
  [JsonProperty("min")]
  public string Min { get; set; }
  [JsonProperty("max")]
  public string Max { get; set; }
 }

 public sealed class DeviceProfile
 {
  [JsonProperty("schemaVersion")]
  public int SchemaVersion { get; set; }
  [JsonProperty("profileId")]
  public string ProfileId { get; set; }
  [JsonProperty("displayName")]
  public string DisplayName { get; set; }
  [JsonProperty("modelName")]
  public string ModelName { get; set; }
  [JsonProperty("vendor")]
  public string Vendor { get; set; }
  [JsonProperty("supportUrl")]
  public string SupportUrl { get; set; }
  [JsonProperty("esta")]
  public string Esta { get; set; }
  [JsonProperty("oem")]
  public string[] Oem { get; set; }
  [JsonProperty("modelNameRegex")]
  public string ModelNameRegex { get; set; }
  [JsonProperty("portCount")]
  public int PortCount { get; set; }
  [JsonProperty("firmware")]
  public FirmwareRangeJson Firmware { get; set; }
  [JsonProperty("configReady")]
  public bool ConfigReady { get; set; }
  [JsonProperty("transport")]
  public string Transport { get; set; }
  [JsonProperty("config")]
  public DeviceConfigSchema Config { get; set; }
  /// <summary>
  /// Missing or unparsable text gives 0, because the failure marker int.MinValue masked to 16 bits
  /// is 0. "0x1A2B" gives 6699.
  /// </summary>
  public ushort EstaCode
  {
   get
   {
    return ParseHexU16(Esta);
   }
  }
  private int[] _oemCodes;
  /// <summary>
  /// Computed on first read and then cached, so later changes to Oem are not reflected; unparsable
  /// entries are dropped.
  /// </summary>
  public int[] OemCodes
  {
   get
   {
    return _oemCodes ?? (_oemCodes = ParseHexInts(Oem));
   }
  }
  /// <summary>
  /// Null when the firmware range or its bound is absent or unparsable.
  /// </summary>
  public int? FirmwareMin
  {
   get
   {
    return StormFirmware.TryParse(Firmware?.Min);
   }
  }
  public int? FirmwareMax
  {
   get
   {
    return StormFirmware.TryParse(Firmware?.Max);
   }
  }
  public static ushort ParseHexU16(string s)
  {
   return (ushort)(ParseHex(s) & 0xFFFF);
  }
  private static int[] ParseHexInts(string[] a)
  {
   if (a == null)
   {
    return Array.Empty<int>();
   }

   var list = new List<int>(a.Length);
   foreach (var x in a)
   {
    var v = ParseHex(x);
    if (v != int.MinValue)
    {
     list.Add(v);
    }
   }

   return list.ToArray();
  }
  /// <summary>
  /// Accepts an optional "0x" prefix in either case, so "0X00ff" gives 255. int.MinValue marks a
  /// failure.
  /// </summary>
  private static int ParseHex(string s)
  {
   if (string.IsNullOrWhiteSpace(s))
   {
    return int.MinValue;
   }

   s = s.Trim();
   if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
   {
    s = s.Substring(2);
   }

   return int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : int.MinValue;
  }
 }
}
