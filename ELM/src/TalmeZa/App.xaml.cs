/*
 * Installs handlers for unhandled exceptions from the WPF dispatcher and from the application
 * domain when the application object is built. Dispatcher exceptions whose source is
 * PresentationFramework are written to the console and swallowed, while others open a
 * FatalErrorWindow, where Abort shuts the app down. Both handlers share the last handled exception
 * so the domain handler skips one the dispatcher handler already reported.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TalmeZa.View;

namespace TalmeZa {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        public App() {
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }


        /// <summary>
        /// Written by the dispatcher handler and compared by reference in the domain handler to
        /// avoid a second dialog for the same exception.
        /// </summary>
        Exception m_lastHandledException;

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // A non-Exception thrown object gives null here.
            var exception = e.ExceptionObject as Exception;
            if (m_lastHandledException == exception) {
                return;
            }
            m_lastHandledException = exception;
            MessageBox.Show(FatalErrorWindow.formatException(exception), "Oops! The application is badly hurt. Really sorry.", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        void Current_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            m_lastHandledException = e.Exception;
            if (e.Exception.Source == "PresentationFramework") {// font maninpulation crash
                Console.WriteLine(FatalErrorWindow.formatException(e.Exception));
                e.Handled = true;
                return;
            }
            try {
                var screen = new FatalErrorWindow("", e.Exception);
                if (screen.show() == System.Windows.Forms.DialogResult.Abort) {
                    e.Handled = false;
                    App.Current.Shutdown();
                    return;
                }
                e.Handled = true;
            } catch {
                // Fallback when the error window itself fails, and Handled is still false on this
                // path.
                MessageBox.Show(FatalErrorWindow.formatException(e.Exception), "Oops! The application is badly hurt. Really sorry.", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
