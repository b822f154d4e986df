/*
 * Presence state of a device; Unknown is the default, zero value.
 */
namespace ELM.Model.Devices
{
	public enum DevicePresence
	{
		Unknown,
		Online,
		Missing,
		Offline
	}
}
