/*
 * Runs as a transaction that waits a fixed duration and throws on its first configured number of
 * attempts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Transactions;
namespace ELM.ViewModel.Devices
{
public sealed class DelayTransaction : ITransaction
{
public string Name { get; }
public string GatewayKey { get; }
private readonly TimeSpan m_duration;
private readonly int m_failFirstAttempts;
private int m_attempt;
public DelayTransaction(string name, string gatewayKey, TimeSpan duration, int failFirstAttempts = 0)
{
Name = name ?? "";
GatewayKey = gatewayKey ?? "";
m_duration = duration;
m_failFirstAttempts = failFirstAttempts;
}
public async Task ExecuteAsync(CancellationToken cancellationToken)
{
// The counter rises on every call, including calls that then see cancellation, so a cancelled
// attempt still uses up one of the injected failures.
int attempt = Interlocked.Increment(ref m_attempt);
cancellationToken.ThrowIfCancellationRequested();
if (attempt <= m_failFirstAttempts)
throw new InvalidOperationException("injected failure on attempt " + attempt);
if (m_duration > TimeSpan.Zero)
await Task.Delay(m_duration, cancellationToken).ConfigureAwait(false);
}
}
}
