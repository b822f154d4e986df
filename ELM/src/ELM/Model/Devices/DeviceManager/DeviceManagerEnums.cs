/*
 * Enumerations the device manager uses to type config fields, grade device support and firmware,
 * track each project controller's state, judge rows with a verdict and severity, order a
 * selection, and choose how universes are numbered. Each enum's first member is its default value.
 */
namespace ELM.Model.Devices.DeviceManager
{
	public enum ConfigFieldType
	{
		String,
		Bool,
		Int,
		Ip,
		Enum
	}

	public enum DeviceSupportLevel
	{
		Supported,
		ManufacturerKnownModelUnsupported,
		Unsupported
	}

	public enum FirmwareBadge
	{
		None,
		Newer,
		Unknown
	}

	public enum ProjectControllerState
	{
		WaitingForHardware,
		NotSeen,
		NeedsSetup,
		Mismatch,
		Ready,
		Offline,
		Done
	}

	public enum RowVerdict
	{
		Ready,
		ChangedOk,
		Warning,
		Blocked,
		Unsupported,
		OverCapacity,
		NoChange,
		Match,
		Drifted,
		NeedsAttention
	}

	public enum SelectionOrder
	{
		ByPosition,
		ByIp,
		ByName,
		ByMac,
		ByDiscovery
	}

	public enum Severity
	{
		Ok,
		Warn,
		Block
	}

	public enum UniverseMode
	{
		Continuous,
		PerDeviceBlock
	}
}
