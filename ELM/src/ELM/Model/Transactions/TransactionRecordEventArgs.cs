/*
 * Carries one transaction record with its status before and after a change, as event data that
 * handlers receive for a status transition.
 */
using System;

namespace ELM.Model.Transactions
{
    public sealed class TransactionRecordEventArgs : EventArgs
    {
        public TransactionRecordEventArgs(TransactionRecord record, TransactionStatus oldStatus, TransactionStatus newStatus)
        {
            Record = record;
            // Both statuses are stored unchecked, so they may be equal.
            OldStatus = oldStatus;
            NewStatus = newStatus;
        }

        public TransactionRecord Record { get; }
        public TransactionStatus OldStatus { get; }
        public TransactionStatus NewStatus { get; }
    }
}
