/*
 * Code-behind for an import options view whose only logic opens a help page in the browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.ImportWizard.Views
{
    public partial class OptionsUserControl : UserControl
    {
        public OptionsUserControl()
        {
            InitializeComponent();
        }

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            // The page address comes from OctoLink for the "BackupRestore" key.
            BrowserHelper.Open(new Uri(OctoLink.Create("BackupRestore")));
        }
    }
}
