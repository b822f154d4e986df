using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model.Transactions;

namespace ELM.ViewModel.Devices
{
    /// <summary>
    /// What the queue panel shows of one transaction queue, and its clear actions.
    /// </summary>
    public sealed partial class TransactionQueueViewModel : ObservableObject, IDisposable
    {
        private readonly TransactionQueue m_queue;

        public TransactionQueueViewModel(TransactionQueue queue, bool serviceEnabled)
        {
            m_queue = queue ?? throw new ArgumentNullException(nameof(queue));
            ServiceEnabled = serviceEnabled;
            m_queue.RecordEnqueued += onRecordChanged;
            m_queue.RecordStatusChanged += onRecordChanged;
        }

        public TransactionQueue Queue => m_queue;

        public FastObservableCollection<TransactionRecord> Records => m_queue.Records;

        /// <summary>True where the panel drives a queue of its own rather than a service's.</summary>
        public bool ServiceEnabled { get; }

        /// <summary>Failed records still listed; the panel asks before clearing them.</summary>
        public int FailedCount => m_queue.Records.ToArray().Count(r => r.Status == TransactionStatus.Failed);

        /// <summary>Drops finished records and keeps the failures for review.</summary>
        [RelayCommand]
        private void ClearCompleted()
        {
            m_queue.ClearTerminal(false);
        }

        /// <summary>Drops finished records, failures included.</summary>
        public void ClearFinishedIncludingFailed()
        {
            m_queue.ClearTerminal(true);
        }

        private void onRecordChanged(object sender, TransactionRecordEventArgs e)
        {
            OnPropertyChanged(nameof(FailedCount));
        }

        public void Dispose()
        {
            m_queue.RecordEnqueued -= onRecordChanged;
            m_queue.RecordStatusChanged -= onRecordChanged;
        }
    }
}
