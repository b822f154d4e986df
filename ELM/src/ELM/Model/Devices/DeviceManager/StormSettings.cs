/*
 * Enumerations for Storm device settings: bulk-edit policy, DMX port mode, DMX line speed, and the
 * kind of each setting field.
 */
namespace ELM.Model.Devices.DeviceManager
{
	public enum StormBulkPolicy
	{
		Constant,
		AutoIncrement,
		AutoFill
	}

	public enum StormDmxMode
	{
		Off,
		Input,
		Output,
		OutputRdm,
		Overdrive
	}

	public enum StormDmxSpeed
	{
		Baud500k,
		Baud750k,
		Baud1000k,
		Baud2000k
	}

	public enum StormFieldKind
	{
		Enum,
		Int,
		Bool,
		Ip,
		String
	}
}
