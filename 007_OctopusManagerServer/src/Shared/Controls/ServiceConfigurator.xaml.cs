/*
 * A user control that shows the state of one Windows service and offers one button to install,
 * start or restart it. Once the control is initialized, a thread-pool timer asks the director for
 * the service every second. It then marshals the result to the UI thread, where RefreshStatus sets
 * the text, the button and a colour style. A click runs stop, install and start on the thread
 * pool. isInstallPending keeps the button disabled until that work ends. The public properties
 * pass straight through to the ServiceDirector.
 */
using System;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Octopus.Manager.Server.Shared.Controls
{
    public partial class ServiceConfigurator : UserControl
    {
        /// <summary>
        /// Used both as the delay before the first poll and as the gap between polls.
        /// </summary>
        const int TimeBetweenRefreshesInMilliseconds = 1000;

        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(ServiceConfigurator), new PropertyMetadata("Service status:"));

        readonly ServiceDirector director = new ServiceDirector();
        Timer timer;
        Style yellow;
        Style red;
        Style green;
        /// <summary>
        /// Set on the UI thread when the button is clicked and cleared on a pool thread.
        /// RefreshStatus reads it on every tick.
        /// </summary>
        bool isInstallPending = false;

        public ServiceConfigurator()
        {
            Initialized += ControlInitialized;
            InitializeComponent();
            // Attributes set in the markup that uses this control are applied after the
            // constructor, so they replace this default.
            InstallArguments = new[] { "install" };
        }

        public string ServiceDisplayName
        {
            get { return director.ServiceDisplayName; }
            set { director.ServiceDisplayName = value; }
        }

        public string[] InstallArguments
        {
            get { return director.Arguments; }
            set { director.Arguments = value; }
        }

        public string PathToInstaller
        {
            get { return director.PathToInstaller; }
            set { director.PathToInstaller = value; }
        }

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        void ControlInitialized(object sender, EventArgs e)
        {
            // FindResource throws if any of these style keys is missing from the application's
            // resources.
            yellow = (Style)Application.Current.FindResource("GroupBox.Yellow");
            red = (Style)Application.Current.FindResource("GroupBox.Red");
            green = (Style)Application.Current.FindResource("GroupBox.Green");

            // Created without a schedule. The Change call starts it, so the first poll comes one
            // second after initialization.
            timer = new Timer(ServiceTimerTick);
            timer.Change(TimeBetweenRefreshesInMilliseconds, TimeBetweenRefreshesInMilliseconds);

            statusButton.Content = "Start";
            statusButton.IsEnabled = false;
            statusBox.Style = yellow;
            statusText.Text = "Checking...";
        }

        void ServiceTimerTick(object sender)
        {
            // Pausing the timer for the whole tick keeps ticks from overlapping when GetService or
            // the UI update takes longer than a second. The finally block re-arms it even after an
            // exception.
            timer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                var service = director.GetService();
                // Invoke waits for the UI update to finish, so the next one-second wait starts
                // only after the refresh is done.
                Dispatcher.Invoke(new Action(() => RefreshStatus(service)));
            }
            finally
            {
                timer.Change(TimeBetweenRefreshesInMilliseconds, TimeBetweenRefreshesInMilliseconds);
            }
        }

        void RefreshStatus(ServiceController service)
        {
            // Each refresh starts again from yellow, "Start" and enabled, unless an install is
            // pending. States that are not listed in the switch keep these defaults.
            statusButton.IsEnabled = !isInstallPending;
            statusButton.Content = "Start";
            statusBox.Style = yellow;

            // A null service is shown as not installed, and the button then offers Install.
            if (service == null)
            {
                statusText.Text = "Not installed yet";
                statusButton.Content = "Install";
                statusBox.Style = red;
                return;
            }

            switch (service.Status)
            {
                case ServiceControllerStatus.ContinuePending:
                    statusText.Text = "Waiting for continue...";
                    statusButton.IsEnabled = false;
                    break;
                case ServiceControllerStatus.Paused:
                    statusText.Text = "Paused";
                    statusBox.Style = red;
                    break;
                case ServiceControllerStatus.PausePending:
                    statusText.Text = "Waiting for pause to complete...";
                    statusButton.IsEnabled = false;
                    break;
                case ServiceControllerStatus.Running:
                    string srvname = null;
                    // Backslashes are escaped before quotes so the backslash added for a quote is
                    // not doubled. For example, a'b becomes a\'b.
                    var escapedServiceName = service.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
                    // This WMI query runs on the UI thread on each refresh while the service is
                    // running. If there are several results, the last one's startname is kept.
                    using (var searcher = new ManagementObjectSearcher(new SelectQuery("select name, startname from Win32_Service where name = '" + escapedServiceName + "'")))
                        foreach (var wmibo in searcher.Get())
                            srvname = wmibo["startname"].ToString();

                    // If the start name is empty or blank, only "Running" is shown.
                    statusText.Text = "Running" + (string.IsNullOrWhiteSpace(srvname) ? "" : " as " + srvname);
                    statusBox.Style = green;
                    // Only a running service offers Restart. Stopped and Paused keep Start and
                    // show red, and each pending state disables the button.
                    statusButton.Content = "Restart";
                    break;
                case ServiceControllerStatus.StartPending:
                    statusText.Text = "Waiting for service to start...";
                    statusButton.IsEnabled = false;
                    break;
                case ServiceControllerStatus.Stopped:
                    statusText.Text = "Stopped";
                    statusBox.Style = red;
                    break;
                case ServiceControllerStatus.StopPending:
                    statusText.Text = "Waiting for service to stop...";
                    statusButton.IsEnabled = false;
                    break;
            }
        }

        void ApplyStatusClicked(object sender, RoutedEventArgs e)
        {
            // Set before the work is queued, so a poll that arrives during the install keeps the
            // button disabled.
            isInstallPending = true;
            statusButton.IsEnabled = false;

            System.Threading.ThreadPool.QueueUserWorkItem(a => {
                try
                {
                    // If the old service cannot be stopped, the message is shown asynchronously,
                    // but install and start are still tried.
                    if (!director.StopOldService())
                        Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(Window.GetWindow(this), "Could not stop the " + ServiceDisplayName + " service. Please terminate the process manually before proceeding.", "Octopus", MessageBoxButton.OK, MessageBoxImage.Error)));
                    director.InstallNewService();
                    director.StartNewService();
                } catch (Exception ex) {
                    // Any exception from these steps ends the sequence and is shown on the UI
                    // thread. BeginInvoke is used because this runs on a pool thread.
                    Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(Window.GetWindow(this), ex.Message, "Octopus", MessageBoxButton.OK, MessageBoxImage.Error)));
                } finally {
                    // Cleared in finally, so the next poll enables the button again whether the
                    // steps succeeded or not.
                    isInstallPending = false;
                }
            });

        }
    }
}
