/*
 * Reports an exception passed from the WPF dispatcher in a message box, adding the inner
 * exception's message when there is one.
 */
using Dragablz;
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;

namespace tasker
{
    public partial class App : System.Windows.Application
    {
        private void appDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Any failure while showing the box is swallowed, so the handler itself never throws.
            try
            {
                string innerMessage = e.Exception.InnerException != null ? e.Exception.InnerException.Message : "";
                System.Windows.MessageBox.Show("CalvaRex Application Error: " + Environment.NewLine + Environment.NewLine + e.Exception.Message + Environment.NewLine + innerMessage);
            }
            catch { };
        }

    }
}
