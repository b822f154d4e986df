/*
 * Wraps an ITransaction as an observable row. Identity values (id, name, keys, source NIC MAC) are
 * fixed at construction, while status, attempts, error and timing fields are generated observable
 * properties. Changes to those fields also raise notifications for the derived text columns that
 * read them. The source MAC is resolved only once, in the constructor, through the static
 * NicMacForGateway lookup. A lookup set after a record is built therefore never reaches that
 * record.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.Model.Transactions
{
    public partial class TransactionRecord : ObservableObject
    {
        /// <summary>
        /// Status also notifies ResultText because ResultText is computed from Status and Error.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ResultText))]
        private TransactionStatus _status;

        [ObservableProperty]
        private int _attempts;

        /// <summary>
        /// Starts as an empty string rather than null, so ResultText falls back to "Request failed"
        /// until an error is set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ResultText))]
        private string _error = "";

        [ObservableProperty]
        private DateTime _enqueuedUtc;

        /// <summary>
        /// StartedUtc and CompletedUtc each notify their formatted column, SentText and ReplyText.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SentText))]
        private DateTime? _startedUtc;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ReplyText))]
        private DateTime? _completedUtc;

        /// <summary>
        /// Duration notifies DurationMs, which is derived from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DurationMs))]
        private TimeSpan? _duration;

        public TransactionRecord(ITransaction transaction)
        {
            if(transaction == null)
            {
                throw new ArgumentNullException(nameof(transaction));
            }

            Transaction = transaction;
            // A new Guid for every record, so two records wrapping the same transaction still have
            // distinct ids.
            Id = Guid.NewGuid();
            Name = transaction.Name;
            GatewayKey = transaction.GatewayKey;
            ConcurrencyKey = transaction.ConcurrencyKey;
            // The source NIC comes from the transaction itself, else it is looked up
            // via the gateway. Never throw from a column value.
            string source = transaction.SourceNicMac;
            // A null lookup makes ?.Invoke yield null, and an exception from the lookup is treated
            // the same way.
            if(string.IsNullOrEmpty(source))
            {
                try
                {
                    source = NicMacForGateway?.Invoke(GatewayKey);
                }
                catch
                {
                    source = null;
                }
            }

            // Null becomes empty, so SourceNicMac is never null for the badge helpers.
            SourceNicMac = source ?? "";
        }

        /// <summary>
        /// Host-supplied lookup: gateway key → NIC MAC. Null ⇒ no NIC known.
        /// </summary>
        public static Func<string, string> NicMacForGateway { get; set; }

        public ITransaction Transaction
        {
            get;
        }

        public Guid Id
        {
            get;
        }

        public string Name
        {
            get;
        }

        public string GatewayKey
        {
            get;
        }

        /// <summary>
        /// The transaction's source adapter identity. Empty when unknown.
        /// </summary>
        public string SourceNicMac
        {
            get;
        }

        /// <summary>
        /// Short identity badge for the source column, or empty.
        /// </summary>
        public string NicTag => NicIdentity.TagFor(SourceNicMac);

        /// <summary>
        /// Per-adapter color for the source column badge.
        /// </summary>
        public Brush NicBrush => NicIdentity.BrushFor(SourceNicMac);

        /// <summary>
        /// Adapter display name for the source column.
        /// </summary>
        public string NicLabel => NicIdentity.DisplayFor(SourceNicMac);

        public string ConcurrencyKey
        {
            get;
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until code in this assembly assigns it.
        /// </summary>
        public string CoalesceKey
        {
            get;
            internal set;
        }

        /// <summary>
        /// Starts false and can only be set from within this assembly.
        /// </summary>
        public bool RequestedAgain
        {
            get;
            internal set;
        }

        /// <summary>
        /// Null while Duration is unset. For example, a 1.5 second duration gives 1500.
        /// </summary>
        public double? DurationMs => Duration?.TotalMilliseconds;

        /// <summary>
        /// Converts UTC to local time and formats it to milliseconds with the invariant culture.
        /// The result is empty before StartedUtc is set.
        /// </summary>
        public string SentText =>
            StartedUtc.HasValue
                ? StartedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                : "";

        public string ReplyText =>
            CompletedUtc.HasValue
                ? CompletedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                : "";

        /// <summary>
        /// Succeeded shows "Ok" and Failed shows the error or a fallback. Any other status shows
        /// its enum name in lower case, so Cancelled shows "cancelled".
        /// </summary>
        public string ResultText
        {
            get
            {
                if(Status == TransactionStatus.Succeeded)
                {
                    return "Ok";
                }

                if(Status == TransactionStatus.Failed)
                {
                    return string.IsNullOrEmpty(Error) ? "Request failed" : Error;
                }

                return Status.ToString()
                    .ToLowerInvariant();
            }
        }
    }
}
