/*
 * Binds the port fields to the shared wizard model; its only code opens the polling tentacle and
 * Kubernetes monitor documentation pages in the browser.
 */
using System;
using System.Windows;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class InstancePortsTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public InstancePortsTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            DataContext = this.model = model;
        }

        void PollingTentacleDocs(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("polling-tentacles")));
        }
        
        void KubernetesMonitorDocs(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("kubernetes-monitor")));
        }
    }
}
