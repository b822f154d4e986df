// Stands in for WPF.JoshSmith.ServiceProviders.UI.ProcessDropEventArgs<T>: where a dragged list item came from and where it was dropped.
namespace WPF.JoshSmith.ServiceProviders.UI
{
    public class ProcessDropEventArgs<T> : EventArgs where T : class
    {
        public ProcessDropEventArgs(int oldIndex, int newIndex)
        {
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }

        /// <summary>Index of the dragged item before the drop.</summary>
        public int OldIndex { get; }

        /// <summary>Index the item was dropped at.</summary>
        public int NewIndex { get; }
    }
}
