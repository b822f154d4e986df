/*
 * Turns IPv4 address and mask pairs into network/mask subnets to sweep, either from one adapter's
 * stored strings or from every up, non-loopback interface on the machine. UsableMaskOrNull reuses
 * the single-adapter checks and returns the adapter's mask only when those checks yield a subnet.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ELM.Model.Devices.DeviceManager{public static class LocalSubnets{public static IReadOnlyList<IpSubnet> ForAdapter(NetworkAdapter adapter)
{// NetworkAdapter stores string ip/mask.
if (adapter == null) return System.Array.Empty<IpSubnet>() ;
if (!IpMath.TryToUInt(adapter.ip , out uint ip)) return System.Array.Empty<IpSubnet>() ;
if (!IpMath.TryToUInt(adapter.mask , out uint mask)) return System.Array.Empty<IpSubnet>() ;
// A zero mask would span the whole address space and an all-ones mask a single host, so neither is
// swept.
if (mask == 0u || mask == uint.MaxValue) return System.Array.Empty<IpSubnet>() ;
if (ip == 0) return System.Array.Empty<IpSubnet>() ;
if ((ip & 0xFF000000u) == 0x7F000000u) return System.Array.Empty<IpSubnet>() ;
// The network is the masked address, e.g. 0xC0A80125 with mask 0xFFFFFF00 gives 0xC0A80100.
return new[]{new IpSubnet(ip & mask , mask)} ;}
public static string UsableMaskOrNull(NetworkAdapter adapter)
{return ForAdapter(adapter).Count > 0 ? adapter.mask : null ;}
/// <summary>Whole-machine sweep target list: one subnet per up, non-loopback IPv4 address, without duplicates.</summary>
public static IReadOnlyList<IpSubnet> Enumerate()
{var outlist = new System.Collections.Generic.List<IpSubnet>() ;
// Any exception while reading interfaces discards the partial results and returns an empty list.
try
{foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
{if (ni.OperationalStatus != OperationalStatus.Up) continue ; if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue ;
var props = ni.GetIPProperties() ;
foreach (var ua in props.UnicastAddresses)
{if (ua.Address == null || ua.Address.AddressFamily != AddressFamily.InterNetwork) continue ;
var maskIp = ua.IPv4Mask ; if (maskIp == null) continue ;
if (!IpMath.TryToUInt(ua.Address.ToString() , out var ipU)) continue ;
if (!IpMath.TryToUInt(maskIp.ToString() , out var maskU)) continue ;
if (maskU == 0u) continue ;
if ((ipU & 0xFFFF0000u) == 0xA9FE0000u) continue ;
var network = ipU & maskU ; bool dup = false ;
// Two addresses in the same subnet collapse into one entry.
for (int i = 0 ; i < outlist.Count ; i++) if (outlist[i].Network == network && outlist[i].Mask == maskU) { dup = true ; break ; }
if (!dup) outlist.Add(new IpSubnet(network , maskU)) ;}}}
catch (System.Exception) { return System.Array.Empty<IpSubnet>() ; }
return outlist ;}}}
