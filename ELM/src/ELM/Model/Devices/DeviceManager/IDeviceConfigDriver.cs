/*
 * Asynchronous contract for configuring a device by host: read its configuration as key/value
 * pairs, apply settings, or send a command; every call takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Devices.DeviceManager
{
	public interface IDeviceConfigDriver
	{
		Task<IReadOnlyDictionary<string, string>> ReadConfigAsync (string host, CancellationToken ct);
		/// <summary>
		/// Settings arrive as an ordered list of pairs rather than a dictionary, so their order and
		/// any repeated keys are kept.
		/// </summary>
		Task ApplySettingsAsync (string host, IReadOnlyList<KeyValuePair<string, string>> fields, CancellationToken ct);
		Task SendCommandAsync (string host, string command, CancellationToken ct);
	}
}
