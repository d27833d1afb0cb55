/*
 * Hooks three global error sources so that failures are logged or shown in an error dialog.
 * Initialize needs Application.Current to exist, since it subscribes to its dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Infrastructure
{
    public static class UnhandledErrorTrapper
    {
        public static void Initialize()
        {
            TaskScheduler.UnobservedTaskException += HandleTaskException;
            AppDomain.CurrentDomain.UnhandledException += HandleAppDomainException;
            Application.Current.DispatcherUnhandledException += HandleDispatcherException;
        }

        private static void HandleDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Exception.UnpackFromContainers();

            // While the main window is visible the error is marked handled so the app keeps
            // running, and logging plus the dialog are queued to run after this handler returns;
            // otherwise the dialog is shown at once and the process exits with the message's hash
            // code as exit code.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                e.Handled = true;

                Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                {
                    var log = new SystemLog(null);
                    log.Error(e.Exception);
                    
                    ErrorDialog.ShowDialog(e.Exception);
                });
            }
            else
            {
                e.Handled = false;
                ErrorDialog.ShowDialog(e.Exception);
                Environment.Exit(e.Exception.Message.GetHashCode());
            }
        }

        private static void HandleAppDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            var log = new SystemLog(null);
            log.Error((Exception)e.ExceptionObject);
        }

        private static void HandleTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking it observed stops the runtime from escalating the task's exception; it is
            // then only logged.
            e.SetObserved();
            var log = new SystemLog(null);
            log.Error(e.Exception);
        }
    }
}
