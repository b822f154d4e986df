/*
 * Sends one telemetry batch asynchronously and returns a result; the token lets the caller cancel
 * the send.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Diagnostics.Analytics
{
	public interface IAnalyticsTransport
	{
		Task<TransportResult> SendAsync(TelemetryBatch batch, CancellationToken cancellationToken);
	}
}
