using System;
using System.Windows;
using System.Windows.Threading;

namespace ELM.Model.Threading
{
    /// <summary>
    /// Helpers to submit work to the WPF application dispatcher from worker threads.
    /// </summary>
    public static class UiDispatch
    {
        private static readonly TimeSpan UI_READ_TIMEOUT = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Executes <paramref name="action"/> on the application's main UI dispatcher. If the calling
        /// thread is already the dispatcher thread, or no application is running, the action is
        /// executed inline; otherwise it is queued asynchronously and this method returns at once.
        /// </summary>
        public static void CheckBeginInvokeOnUI(Action action)
        {
            if (action == null)
                return;

            Dispatcher ui = System.Windows.Application.Current?.Dispatcher;

            // Running inline on the UI thread keeps call order; from other threads the action runs
            // later, so callers must not rely on its effects on return.
            if (ui == null || ui.CheckAccess())
                action.Invoke();
            else
                ui.BeginInvoke(action, Array.Empty<object>());
        }

        /// <summary>
        /// Runs <paramref name="read"/> on the main UI dispatcher and returns its result. If the
        /// calling thread is already the dispatcher thread, the read is performed inline to avoid a
        /// deadlock. If no application is running, the read is performed inline as a fallback.
        /// </summary>
        /// <exception cref="TimeoutException">
        /// The UI thread did not complete the read within <c>5</c> seconds.
        /// </exception>
        public static T ReadOnUI<T>(Func<T> read)
        {
            if (read == null)
                throw new ArgumentNullException(nameof(read));

            Dispatcher ui = System.Windows.Application.Current?.Dispatcher;

            // Calling Invoke from the UI thread itself would wait on its own queue, so the read
            // runs inline there.
            if (ui == null || ui.CheckAccess())
                return read.Invoke();

            // Send priority puts the read ahead of queued UI work; if it does not finish within 5
            // seconds, a TimeoutException is thrown.
            return ui.Invoke(read, DispatcherPriority.Send, System.Threading.CancellationToken.None, UI_READ_TIMEOUT);
        }
    }
}
