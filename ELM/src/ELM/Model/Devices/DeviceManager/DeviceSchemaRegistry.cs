/*
 * ProfileMatch carries the outcome of matching a device to a profile. StormFirmware turns version
 * text into one integer, with the major number times 256 plus the minor number.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELM.Model.Devices.DeviceManager
{
 public sealed class ProfileMatch
 {
  public DeviceSupportLevel Level;
  public DeviceProfile Profile;
  public string Manufacturer = "";
  public string ModelName = "";
  public FirmwareBadge Badge;
  public string ReasonKey = "";
  public bool ConfigReady;
 }
 public static class StormFirmware
 {
  /// <summary>
  /// An optional leading "v" is dropped, and only the leading digits of each part are used. "v1.5b"
  /// gives 1 * 256 + 5 = 261, and "1.x" gives 256.
  /// </summary>
  public static int? TryParse(string s)
  {
   if (string.IsNullOrWhiteSpace(s))
   {
    return null;
   }

   s = s.Trim();
   if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase))
   {
    s = s.Substring(1);
   }

   var dot = s.IndexOf('.', StringComparison.Ordinal);
   if (dot < 0)
   {
    // With no dot, the digits are returned unscaled, so "12" gives 12.
    return int.TryParse(LeadingDigits(s), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
   }

   if (!int.TryParse(LeadingDigits(s.Substring(0, dot)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var maj))
   {
    return null;
   }

   var min = 0;
   var tail = LeadingDigits(s.Substring(dot + 1));
   if (tail.Length > 0)
   {
    // An unparsable or overflowing minor number leaves min at 0, because TryParse sets its output
    // to 0 on failure.
    int.TryParse(tail, NumberStyles.Integer, CultureInfo.InvariantCulture, out min);
   }

   return maj * 256 + min;
  }
  private static string LeadingDigits(string s)
  {
   var i = 0;
   while (i < s.Length && char.IsDigit(s[i]))
   {
    i++;
   }

   return s.Substring(0, i);
  }
 }
}
