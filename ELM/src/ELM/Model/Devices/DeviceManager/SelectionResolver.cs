/*
 * Turns a declarative SelectionSpec into an ordered list of devices, matching it against the given
 * gateways and assignment table each time Resolve is called. Resolve indexes the gateways by
 * normalized MAC, then walks table rows in table order, keeping rows whose MAC has a gateway. When
 * AssignedOnly is off, it also appends gateways that have no row, with position 0. Each candidate
 * becomes a SelectedDevice and goes through Matches, where every set spec field must hold. IpMath
 * supplies the big-endian uint form of IPv4 addresses that the range filter and IP ordering
 * compare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ELM.Model.Devices.DeviceManager;

// Selections are resolved at the last responsible moment — a fixed set of closures
// goes stale, so a spec is re-resolved against the current fleet and current
// table every time it runs.

public readonly struct IpRange
{
    public IpRange ( uint lo, uint hi ) { Lo = lo; Hi = hi; }
    public uint Lo { get; }
    public uint Hi { get; }

    /// <summary>
    /// Both bounds are inclusive; a range with Lo above Hi contains no address.
    /// </summary>
    public bool Contains ( uint ip ) => ip >= Lo && ip <= Hi;
}

public readonly struct IpSubnet
{
    public IpSubnet ( uint network, uint mask ) { Network = network; Mask = mask; }
    public uint Network { get; }
    public uint Mask { get; }

    public bool Contains ( uint ip ) => (ip & Mask) == (Network & Mask);
}

public static class IpMath
{
    /// <summary>Dotted quad → big-endian uint for range/subnet math; false on non-IPv4.</summary>
    public static bool TryToUInt ( string ip, out uint value )
    {
        value = 0;
        // IPAddress.TryParse also accepts IPv6 text, which the four-byte check below then rejects.
        if ( !System.Net.IPAddress.TryParse ( ip, out var addr ) ) return false;
        var b = addr.GetAddressBytes ();
        if ( b.Length != 4 ) return false;
        value = ((uint) b[ 0 ] << 24) | ((uint) b[ 1 ] << 16) | ((uint) b[ 2 ] << 8) | b[ 3 ];
        return true;
    }

    /// <summary>
    /// Unparseable addresses map to 0, so ByIp ordering puts them first.
    /// </summary>
    public static uint ToUInt ( string ip ) => TryToUInt ( ip, out var v ) ? v : 0;

    public static string FromUInt ( uint v ) =>
        $"{(v >> 24) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";

    /// <summary>
    /// Null is checked as "", which IPAddress.TryParse rejects.
    /// </summary>
    public static bool IsValidIpv4 ( string? ip ) => TryToUInt ( ip ?? "", out _ );
}

/// <summary>
/// A declarative selection — serialisable, so a macro/recipe can name a
/// selection without capturing a live closure.
/// </summary>
public sealed class SelectionSpec
{
    /// <summary>True keeps only fully supported devices.</summary>
    public bool SupportedOnly = true;
    /// <summary>False also selects fleet units with no table row.</summary>
    public bool AssignedOnly = true;
    /// <summary>Name, IP or MAC substring.</summary>
    public string? TextFilter;
    public IpRange? IpRange;
    /// <summary>Hex MAC prefix, e.g. "00DD01"; separators are ignored.</summary>
    public string? MacPrefix;
    /// <summary>Gateway key — exact.</summary>
    public string? GatewayKeyEquals;
    public ushort? EstaCode;
    public int? Oem;
    public string? FirmwareEquals;
    public SelectionOrder Order;
}

public sealed class SelectedDevice
{
    public Gateway Device = null!;
    /// <summary>0 = not in the table.</summary>
    public int Position;
    public DeviceSupportLevel Support;
    /// <summary>PortCount when known, otherwise 10; never more than 10.</summary>
    public int PortCount;
    public string Label = "";
    public string Zone = "";
    public string Mac = "";
}

public static class SelectionResolver
{
    public static IReadOnlyList<SelectedDevice> Resolve (
        SelectionSpec spec,
        DeviceAssignmentTable assignments,
        IEnumerable < Gateway > gateways )
    {
        // A null spec falls back to the defaults: supported-only, assigned-only, unordered
        // filters.
        if ( spec == null ) spec = new SelectionSpec ();
        var byMac = new Dictionary < string, Gateway > ( StringComparer.Ordinal );
        foreach (var gw in gateways ?? Enumerable.Empty < Gateway > ())
        {
            var mac = DeviceAssignmentTable.NormalizeMac ( gw?.MacAddress );
            // Gateways whose MAC normalizes to "" cannot be matched to rows; a later gateway with
            // the same MAC replaces an earlier one.
            if ( mac.Length > 0 ) byMac[mac] = gw!;
        }

        var list = new List < SelectedDevice > ();
        var seen = new HashSet < string > ( StringComparer.Ordinal );
        foreach (var a in assignments?.Ordered ?? Enumerable.Empty < DeviceAssignment > ())
        {
            // Rows with no matching gateway are skipped, and a failed seen.Add means only the
            // first row for a given MAC, in table order, produces an entry.
            if ( !byMac.TryGetValue ( a.Mac, out var gw ) || !seen.Add ( a.Mac ) ) continue;
            var d = Build ( gw, a.Position, a.Label, a.Zone, a.Mac );
            if ( Matches ( spec, d ) ) list.Add ( d );
        }
        // Gateways without a table row are appended after all table rows, with position 0 and
        // empty label and zone.
        if ( !spec.AssignedOnly )
            foreach (var kv in byMac)
            {
                if ( seen.Contains ( kv.Key ) ) continue;
                var d = Build ( kv.Value, 0, "", "", kv.Key );
                if ( Matches ( spec, d ) ) list.Add ( d );
            }

        // ByPosition keeps the build order: table rows as Ordered returns them, followed by any
        // rowless gateways.
        return spec.Order == SelectionOrder.ByPosition ? list : Reorder ( list, spec.Order );
    }

    /// <summary>
    /// PortCount falls back to 10 when unknown and is capped at 10: 4 stays 4, 0 becomes 10, 16
    /// becomes 10.
    /// </summary>
    private static SelectedDevice Build ( Gateway gw, int pos, string? label, string? zone, string mac ) =>
        new SelectedDevice
        {
            Device = gw,
            Position = pos,
            Label = label ?? "",
            Zone = zone ?? "",
            Mac = mac,
            Support = DeviceSupportResolver.Resolve ( gw ),
            PortCount = System.Math.Min ( gw.PortCount > 0 ? gw.PortCount : 10, 10 ),
        };

    private static bool Matches ( SelectionSpec spec, SelectedDevice d )
    {
        // Position 0 marks an entry without a table row, so assigned-only rejects every gateway
        // added by the second loop in Resolve.
        if ( spec.AssignedOnly && d.Position == 0 ) return false;
        // Supported-only keeps only devices whose resolved support level equals the enum's default
        // value.
        if ( spec.SupportedOnly && d.Support != default ( DeviceSupportLevel ) ) return false;
        if ( spec.EstaCode.HasValue && d.Device.EstaCode != spec.EstaCode.Value ) return false;
        if ( spec.Oem.HasValue && d.Device.Oem != spec.Oem.Value ) return false;
        // Null or empty strings count as unset for the gateway key and firmware filters.
        if ( !string.IsNullOrEmpty(spec.GatewayKeyEquals) && d.Device.Key != spec.GatewayKeyEquals ) return false;
        if ( !string.IsNullOrEmpty(spec.FirmwareEquals)
             && !string.Equals ( d.Device.FirmwareVersion, spec.FirmwareEquals, StringComparison.OrdinalIgnoreCase ) )
            return false;
        if ( !string.IsNullOrEmpty(spec.MacPrefix) )
        {
            var p = HexOnly ( spec.MacPrefix );
            // Both sides are reduced to upper-case hex, so "00-dd-01" and "00DD01" compare the
            // same; a prefix with no hex digits filters nothing.
            if ( p.Length > 0 && !HexOnly ( d.Mac ).StartsWith ( p, StringComparison.Ordinal ) ) return false;
        }
        // A device whose IP is not parseable IPv4 is not excluded by the range filter.
        if ( spec.IpRange.HasValue && IpMath.TryToUInt ( d.Device.Ip, out var ip )
             && !spec.IpRange.Value.Contains ( ip ) ) return false;
        if ( !string.IsNullOrEmpty(spec.TextFilter) )
        {
            var f = spec.TextFilter!.Trim ();
            // A hit is a substring of the long name or IP, or a MAC match, which applies only when
            // the filter is all hex after removing colons and dashes: "dd:01" can match a MAC, "dd
            // 01" cannot.
            bool hit = d.Device.LongName?.IndexOf ( f, StringComparison.OrdinalIgnoreCase ) >= 0
                       || d.Device.Ip?.IndexOf ( f, StringComparison.OrdinalIgnoreCase ) >= 0
                       || (HexOnly ( f ).Length > 0
                           && f.Replace ( ":", "" ).Replace ( "-", "" ).All ( Uri.IsHexDigit )
                           && HexOnly ( d.Mac ).Contains ( HexOnly ( f ), StringComparison.Ordinal ));
            if ( !hit ) return false;
        }
        return true;
    }

    private static List < SelectedDevice > Reorder ( List < SelectedDevice > list, SelectionOrder order )
    {
        switch (order)
        {
            // OrderBy is stable, so devices with equal keys keep their position order.
            case SelectionOrder.ByIp: return list.OrderBy ( d => IpMath.ToUInt ( d.Device.Ip ) ).ToList ();
            case SelectionOrder.ByName: return list.OrderBy ( d => d.Device.LongName, StringComparer.OrdinalIgnoreCase ).ToList ();
            case SelectionOrder.ByMac: return list.OrderBy ( d => d.Mac, StringComparer.Ordinal ).ToList ();
            default: return list;
        }
    }

    /// <summary>
    /// Keeps only hex digits, upper-cased: "00:dd:01" becomes "00DD01".
    /// </summary>
    private static string HexOnly ( string? s )
    {
        if ( string.IsNullOrEmpty ( s ) ) return "";
        var sb = new StringBuilder ( s.Length );
        foreach (var ch in s)
            if ( Uri.IsHexDigit ( ch ) ) sb.Append ( char.ToUpperInvariant ( ch ) );
        return sb.ToString ();
    }
}
