/*
 * Code-behind for the import source view: it binds to the import model and lets the user pick a
 * data directory, enter a password and choose a backup file, copying each choice into the model.
 * Both pickers save the working directory first and restore it after a confirmed choice.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.ImportWizard.Views
{
    public partial class ImportSourceTab
    {
        readonly ImportWizardModel model;

        public ImportSourceTab(ImportWizardModel model)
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
                                 Description = "Choose a directory for the Octopus data import/export."
                             };

            // A directory that already exists is preselected; otherwise the folder picker opens at
            // My Computer.
            if (Directory.Exists(model.DirectoryName))
                dialog.SelectedPath = model.DirectoryName;
            else
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;

            if (dialog.ShowDialog() == DialogResult.Cancel)
                return;

            model.DirectoryName = dialog.SelectedPath;
            Environment.CurrentDirectory = oldDir;
        }

        void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The password box offers no bindable password, so changes are pushed into the model
            // here.
            model.Password = passwordBox.Password;
        }

        void BrowseBackupButtonClicked(object sender, RoutedEventArgs e)
        {
            var oldDir = Environment.CurrentDirectory;
            var dialog = new OpenFileDialog
            {
                Title = "Octopus Backup File",
                Filter = "Octopus 2.6 backup (*.octobak)|*.octobak|All files (*.*)|*.*"
            };

            // An existing backup file is preselected; otherwise only the initial directory is set,
            // from the MyComputer special folder.
            if (File.Exists(model.BackupPath))
                dialog.FileName = model.BackupPath;
            else
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);

            if (dialog.ShowDialog() == DialogResult.Cancel)
                return;

            model.BackupPath = dialog.FileName;
            Environment.CurrentDirectory = oldDir;
        }
    }
}
