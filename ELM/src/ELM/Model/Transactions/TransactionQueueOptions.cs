/*
 * Holds tunable settings for a transaction queue as mutable auto-properties with defaults:
 * concurrency limits, an operation rate, per-key spacing, retry counts and delays, a record
 * history cap, and a replaceable delay function and clock. No property checks its value, so zero,
 * negative or inconsistent settings are kept as given.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Transactions
{
    public sealed class TransactionQueueOptions
    {
        public int MaxConcurrencyPerGateway
        {
            get;
            set;
        } = 2;

        public int MaxGlobalConcurrency
        {
            get;
            set;
        } = 16;

        public double MaxOperationsPerSecond
        {
            get;
            set;
        } = 20;

        public TimeSpan PerKeySpacing
        {
            get;
            set;
        } = TimeSpan.Zero;

        public int MaxRetries
        {
            get;
            set;
        } = 3;

        public TimeSpan InitialRetryDelay
        {
            get;
            set;
        } = TimeSpan.FromMilliseconds(250);

        public double RetryBackoffMultiplier
        {
            get;
            set;
        } = 2;

        public TimeSpan MaxRetryDelay
        {
            get;
            set;
        } = TimeSpan.FromSeconds(10);

        public int MaxScheduledRetries
        {
            get;
            set;
        } = 2;

        public TimeSpan MaxScheduledRetryDelay
        {
            get;
            set;
        } = TimeSpan.FromSeconds(3);

        public int MaxRecordHistory
        {
            get;
            set;
        } = 5000;

        /// <summary>
        /// Defaults to Task.Delay, so a cancelled token ends the wait with a TaskCanceledException.
        /// A replacement can complete delays without real time passing.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> DelayProvider
        {
            get;
            set;
        } = (delay, cancellationToken) => Task.Delay(delay, cancellationToken);

        /// <summary>
        /// Swappable clock, defaulting to the system UTC time.
        /// </summary>
        public Func<DateTime> UtcNow
        {
            get;
            set;
        } = () => DateTime.UtcNow;
    }
}
