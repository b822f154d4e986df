/*
 * States a device monitor can report; Disabled is the default, zero value.
 */
namespace ELM.Model.Devices
{
	public enum MonitoringStatus
	{
		Disabled,
		OutsideWindow,
		ContentActive,
		ManualHold,
		Idle,
		Monitoring
	}
}
