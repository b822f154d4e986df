/*
 * Gateway presence, health and RDM status, plus RDM control outcomes and polling priorities, the
 * last two with explicit numeric values.
 */
using ELM.Model.Diagnostics;

namespace ELM.Model.Devices
{
	public enum GatewayPresence
	{
		Unknown,
		Online,
		Unreachable,
		Missing
	}

	public enum GatewayHealth
	{
		Unknown,
		Good,
		Warning,
		Bad
	}

	public enum GatewayRdmStatus
	{
		Unknown,
		NotCapable,
		Disabled,
		Enabled
	}

	public enum RdmControlOutcome
	{
		Ok = 0,
		Nack = 1,
		Timeout = 2,
		Busy = 3,
		NotAddressable = 4,
		NotEntitled = 5,
		Invalid = 6,
		Error = 7
	}

	public enum RdmPollPriority
	{
		/// <summary>
		/// Interactive is -1, so it sorts before OnDemand at 0 when priorities are compared
		/// numerically.
		/// </summary>
		Interactive = -1,
		OnDemand = 0,
		Alarmed = 1,
		Stale = 2,
		Bulk = 3
	}
}
