/*
 * Lets the user choose the Octopus home directory through a WinForms folder browser and writes the
 * chosen path into the shared wizard model, which is also the data context for the view's
 * bindings.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class HomeTab
    {
        readonly OctopusSetupWizardModel model;

        public HomeTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            DataContext = this.model = model;
        }

        void BrowseButtonClicked(object sender, RoutedEventArgs e)
        {
            DoBrowse(s => model.HomeDirectory = s);
        }

        void DoBrowse(Action<string> store)
        {
            // The process current directory is saved before the dialog and put back after a path
            // is stored.
            var current = Environment.CurrentDirectory;

            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            dialog.Description = "Choose where you would like Octopus data to be saved.";

            // An existing home directory is preselected; otherwise browsing starts at the My
            // Computer root.
            if (Directory.Exists(model.HomeDirectory))
            {
                dialog.SelectedPath = model.HomeDirectory;
            }
            else
            {
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            }

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                return;

            store(dialog.SelectedPath);

            Environment.CurrentDirectory = current;
        }
    }
}
