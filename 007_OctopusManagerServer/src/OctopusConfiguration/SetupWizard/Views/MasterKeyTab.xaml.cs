/*
 * Binds the master key display to the shared wizard model and opens the page on saving the master
 * key.
 */
using System;
using System.Windows;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class MasterKeyTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public MasterKeyTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            DataContext = this.model = model;
        }

        void GetMasterKeyDoco(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("SaveMyMasterKey")));
        }
    }
}
