/*
 * Both overloads make one resolution call and read the support level from it; the second also
 * returns that same result's model and manufacturer names, so all three values agree.
 */
namespace ELM.Model.Devices.DeviceManager{
/// <summary>The single Supported/Unsupported decision. Delegates to ProfileResolver.Shared.</summary>
public static class DeviceSupportResolver
{public const ushort DormerelEsta = 0x454E ; public const ushort SimulatorEsta = 0x7FF0 ;
 public static DeviceSupportLevel Resolve(Gateway gw)
 => ProfileResolver.Shared.Resolve(gw).Level ;
 public static DeviceSupportLevel Resolve(Gateway gw , out string modelName , out string manufacturer)
 {var m = ProfileResolver.Shared.Resolve(gw) ; modelName = m.ModelName ; manufacturer = m.Manufacturer ; return m.Level ;}}}
