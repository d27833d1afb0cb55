/*
 * Shows the wizard's instructions tab, bound to the shared GuestWizardModel, and opens a help page
 * in the browser when its hyperlink is clicked.
 */
using System;
using System.Windows;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.GuestWizard.Views
{
    public partial class InstructionsTab : TabView
    {
        public InstructionsTab(GuestWizardModel model)
        {
            InitializeComponent();
            DataContext = model;
        }

        void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri("http://help.example/GuestMode"));
        }
    }
}
