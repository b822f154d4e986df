using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ELM.ViewModel
{
    /// <summary>
    /// An observable collection whose bulk changes raise one reset instead of one notice per item,
    /// so a large registry or history update costs the UI a single refresh.
    /// </summary>
    public class FastObservableCollection<T> : ObservableCollection<T>
    {
        private bool m_suppressNotification;

        /// <summary>
        /// Holds back change notices until <see cref="NotifyChanges"/>.
        /// </summary>
        public void SuspendCollectionChangeNotification()
        {
            m_suppressNotification = true;
        }

        /// <summary>
        /// Ends a suspension and tells listeners the whole list changed.
        /// </summary>
        public void NotifyChanges()
        {
            m_suppressNotification = false;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Adds the first <paramref name="count"/> items with one notice.
        /// </summary>
        public void AddItems(IList<T> items, int count)
        {
            CheckReentrancy();
            for (int i = 0; i < count && i < items.Count; i++)
                Items.Add(items[i]);
            NotifyChanges();
        }

        /// <summary>
        /// Removes the first <paramref name="count"/> items with one notice.
        /// </summary>
        public void RemoveItems(IList<T> items, int count)
        {
            CheckReentrancy();
            for (int i = 0; i < count && i < items.Count; i++)
                Items.Remove(items[i]);
            NotifyChanges();
        }

        /// <summary>
        /// Replaces the whole content with one notice.
        /// </summary>
        public void ReplaceItems(IEnumerable<T> items)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (T item in items)
                Items.Add(item);
            NotifyChanges();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!m_suppressNotification)
                base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!m_suppressNotification)
                base.OnPropertyChanged(e);
        }
    }
}
