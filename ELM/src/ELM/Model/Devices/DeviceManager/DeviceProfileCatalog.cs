/*
 * Builds the device-profile catalog from JSON resources embedded in the running assembly. Only
 * resource names that pass a suffix and marker filter are read. One further suffix marks the ESTA
 * manufacturer map, and every other match is parsed as a single profile. Profiles whose schema
 * version exceeds SupportedSchemaMajor are dropped. The rest are ordered most specific first, so a
 * front-to-back scan meets firmware-pinned, OEM-specific profiles before wildcards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace ELM.Model.Devices.DeviceManager{public sealed class DeviceProfileCatalog{public const int SupportedSchemaMajor = 1;
public IReadOnlyList<DeviceProfile> Profiles { get; }
public IReadOnlyDictionary<ushort,string> EstaManufacturers { get; }
public DeviceProfileCatalog(IReadOnlyList<DeviceProfile> profiles,IReadOnlyDictionary<ushort,string> estaManufacturers){Profiles = profiles ?? Array.Empty<DeviceProfile>() ; EstaManufacturers = estaManufacturers ?? new Dictionary<ushort,string>() ; }
public static DeviceProfileCatalog LoadEmbedded(){var asm = Assembly.GetExecutingAssembly() ;
var list = new List<DeviceProfile>() ; var ests = new Dictionary<ushort,string>() ;
foreach (var name in asm.GetManifestResourceNames())
{if (!name.EndsWith(awe.jlw(4630), StringComparison.OrdinalIgnoreCase) || name.IndexOf(awe.jlw(5436), StringComparison.OrdinalIgnoreCase) < 0) continue;
var txt = ReadResource(asm , name) ; if (txt == null) continue ;
if (name.EndsWith(awe.jlw(5424), StringComparison.OrdinalIgnoreCase))
{var manf = TryDeserialize<Dictionary<string,string>>(txt) ;
// A later entry with the same parsed code overwrites an earlier one, including across several
// manufacturer resources.
if (manf != null) foreach (var kv in manf) ests[DeviceProfile.ParseHexU16(kv.Key)] = kv.Value ;}
else {if (TryParseProfile(txt, out var p)) list.Add(p) ;}}
// Descending score: a profile with FirmwareMax and a nonzero first OEM code scores 3 and sorts
// ahead of a bare wildcard scoring 0; equal scores keep no guaranteed order.
list.Sort((a,b) => Specificity(b) - Specificity(a)) ;
return new DeviceProfileCatalog(list , ests) ;}
public static bool TryParseProfile(string json , out DeviceProfile profile){profile = TryDeserialize<DeviceProfile>(json) ;
if (profile == null) return false ;
// A version above 1, such as 2, is rejected and nulls the out value; 1 and below are accepted.
if (profile.SchemaVersion > SupportedSchemaMajor) { profile = null ; return false ; }
return true ;}
private static int Specificity(DeviceProfile a){// A firmware pin + an explicit OEM code beats a wildcard
int s = 0 ; if (a.FirmwareMax.HasValue) s += 2 ; if (a.OemCodes.Length > 0 && a.OemCodes[0] != 0) s += 1 ; return s ;}
private static string ReadResource(Assembly a , string name){using var s = a.GetManifestResourceStream(name) ;
if (s == null) return null ; using var r = new System.IO.StreamReader(s) ; return r.ReadToEnd() ;}
static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true } ;
/// <summary>
/// Any exception yields null, so LoadEmbedded skips one malformed resource instead of aborting the
/// whole load.
/// </summary>
private static T TryDeserialize<T>(string json) where T : class{try {return JsonSerializer.Deserialize<T>(json , JsonOpts) ;} catch {return null ;}}}}
