/*
 * Shows a message box with the error text for exceptions that reach the WPF dispatcher unhandled.
 */
#region

using System;
using System.Windows;
using System.Windows.Threading;

#endregion

namespace CalvaRex {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private void appDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            try {
                // Only the first-level inner exception's message is added, and nothing is added
                // when there is no inner exception.
                string errorMessage = "CalvaRex Application Error: " + Environment.NewLine + Environment.NewLine +
                                      e.Exception.Message + Environment.NewLine +
                                      (e.Exception.InnerException != null ? e.Exception.InnerException.Message : string.Empty);
                // The surrounding empty catch keeps any failure while building or showing the
                // message from throwing out of the handler.
                MessageBox.Show(errorMessage);
            } catch {
            }
        }
    }
}
