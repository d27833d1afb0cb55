/*
 * Code-behind for the export options view: it binds to the shared export model, opens a help link,
 * and fills the model's directory and password from a folder picker and a password box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.ExportWizard.Views
{
    public partial class OptionsTab
    {
        readonly ExportWizardModel model;

        public OptionsTab(ExportWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
        }

        void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("MigrateData")));
        }

        void BrowseButtonClicked(object sender, RoutedEventArgs e)
        {
            var oldDir = Environment.CurrentDirectory;
            var dialog = new FolderBrowserDialog
            {
                ShowNewFolderButton = true,
                Description = "Choose where you would like Octopus data to be exported to."
            };

            // An existing directory is preselected; otherwise the picker starts at My Computer.
            if (Directory.Exists(model.DirectoryName))
                dialog.SelectedPath = model.DirectoryName;
            else
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;

            // On cancel the model keeps its previous directory.
            if (dialog.ShowDialog() == DialogResult.Cancel)
                return;

            model.DirectoryName = dialog.SelectedPath;
            Environment.CurrentDirectory = oldDir;
        }

        void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be data-bound, so each change is copied into the model
            // by hand.
            model.Password = passwordBox.Password;
        }
    }

}
