/*
 * Drives the server manager's main panel for whichever instance is selected. It shows one of four
 * panels: still searching, new installation, database not configured, or existing installation. It
 * also opens the wizards and dialogs behind the panel's buttons. Refresh is the one place that
 * decides which panel shows, and it runs on selection changes, on load and after most dialogs
 * close. The two name sets are the only state kept across refreshes, and they decide which
 * completion banner shows once an instance has a configured database. Setup launches restore the
 * prior selection after the instance list reloads, because reloading can move it.
 */
using Octopus.Shared.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Octopus.Core.Properties;
using Octopus.Core.Versioning;
using Octopus.Manager.Server.OctopusConfiguration.ExportWizard;
using Octopus.Manager.Server.OctopusConfiguration.ImportWizard;
using Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration;
using Octopus.Manager.Server.OctopusConfiguration.SetupWizard;
using Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard;
using Octopus.Manager.Server.Shared.DeleteWizard;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Manager.Server.Shared.ProxyWizard;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Links;
using Task = System.Threading.Tasks.Task;

namespace Octopus.Manager.Server.OctopusConfiguration
{
    public partial class OctopusManagerView : UserControl
    {
        readonly IApplicationInstanceManager instanceManager;
        readonly InstanceSelectionModel instanceSelection;
        readonly OctopusSetupWizardLauncher octopusSetupWizardLauncher;
        readonly WebBindingsWizardLauncher bindingsLauncher;
        readonly ExportWizardLauncher exportWizardLauncher;
        readonly ImportWizardLauncher importWizardLauncher;
        readonly ProxyWizardLauncher proxyWizardLauncher;
        readonly DeleteWizardLauncher deleteWizardLauncher;
        readonly OctopusManagerModel model;
        /// <summary>
        /// Names of instances that went through the full or cluster setup wizard; the
        /// existing-installation panel for such a name shows the new-installation banner.
        /// </summary>
        readonly HashSet<string> newInstances = new HashSet<string>();
        /// <summary>
        /// Names sent through the database connection wizard; the upgraded banner shows for them
        /// until the import callback in ShowImporterFor26 removes the name.
        /// </summary>
        readonly HashSet<string> upgradedInstances = new HashSet<string>();
        readonly IApplicationInstanceStore instanceStore;

        /// <summary>
        /// Every dependency arrives from OctopusModule.CreateShell; the view keeps them and
        /// resolves nothing itself.
        /// </summary>
        public OctopusManagerView(OctopusManagerModel model,
            IApplicationInstanceManager instanceManager,
            IApplicationInstanceStore instanceStore,
            InstanceSelectionModel instanceSelection,
            OctopusSetupWizardLauncher octopusSetupWizardLauncher,
            WebBindingsWizardLauncher bindingsLauncher,
            ExportWizardLauncher exportWizardLauncher,
            ImportWizardLauncher importWizardLauncher,
            ProxyWizardLauncher proxyWizardLauncher,
            DeleteWizardLauncher deleteWizardLauncher)
        {
            this.instanceManager = instanceManager;
            this.instanceStore = instanceStore;
            this.instanceSelection = instanceSelection;
            this.octopusSetupWizardLauncher = octopusSetupWizardLauncher;
            this.bindingsLauncher = bindingsLauncher;
            this.exportWizardLauncher = exportWizardLauncher;
            this.importWizardLauncher = importWizardLauncher;
            this.proxyWizardLauncher = proxyWizardLauncher;
            this.deleteWizardLauncher = deleteWizardLauncher;

            InitializeComponent();
            // Until the first Refresh picks a panel, only the searching panel is visible, and it
            // stays that way while no instance is selected.
            findingInstallation.Visibility = Visibility.Visible;
            newInstallation.Visibility = Visibility.Collapsed;
            existingInstallation.Visibility = Visibility.Collapsed;
            // The early-access warning shows only for early-access builds, and the version label
            // shows just major.minor.patch.
            alphaBuildWarning.Visibility = OctopusApplication.SemanticVersionInfo.IsEarlyAccessProgram() ? Visibility.Visible : Visibility.Collapsed;
            octopusVersion.Text = OctopusApplication.SemanticVersionInfo.MajorMinorPatch;

            // Subscribing here means every change of selection, including the one LaunchSetup
            // makes, runs Refresh again.
            instanceSelection.SelectionChanged += Refresh;
            // The chained assignment stores the model and makes it the binding source for the XAML
            // in one step.
            this.DataContext = this.model = model;
            Loaded += OctopusManagerViewLoaded;
        }

        void OctopusManagerViewLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        void Refresh()
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so callers such as
            // LaunchSetup finish before the panels change.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // With no selection, whichever panels are showing are left untouched.
                if (instanceSelection.SelectedInstance == null) return;

                // SingleOrDefault yields null when no record matches and throws if two records
                // share the name.
                var instance = instanceStore.ListInstances().SingleOrDefault(s => s.InstanceName == instanceSelection.SelectedInstance);

                // All panels are hidden first so that exactly one is made visible below.
                findingInstallation.Visibility = Visibility.Collapsed;
                newInstallation.Visibility = Visibility.Collapsed;
                existingInstallation.Visibility = Visibility.Collapsed;
                configureDatabase.Visibility = Visibility.Collapsed;

                // A record whose configuration file is gone is deleted and treated as absent, so
                // the user is offered a new installation instead.
                if (instance != null && !File.Exists(instance.ConfigurationFilePath))
                {
                    new SystemLog().WarnFormat("An instance of {0} named {1} was configured, but the associated configuration file {2} does not exist. Deleting the instance.", ApplicationName.Octopus, instance.InstanceName, instance.ConfigurationFilePath);
                    instanceManager.DeleteInstance(instance.InstanceName);
                    instance = null;
                }

                if (instance == null)
                {
                    newInstallation.Visibility = Visibility.Visible;
                    return;
                }

                LoadExistingInstanceScreen(instance);
            }));
        }

        void LoadExistingInstanceScreen(ApplicationInstanceRecord defaultInstall)
        {
            // Load fills the bound model from the record before its DatabaseIsConfigured flag is
            // read.
            model.Load(defaultInstall);

            // An instance without a configured database gets only the database panel; the
            // completion banners are not updated on this path.
            if (!model.DatabaseIsConfigured)
            {
                configureDatabase.Visibility = Visibility.Visible;
                return;
            }

            existingInstallation.Visibility = Visibility.Visible;
            // Both banners can show together, for example when a name went through SetupOctopus
            // and later through SetupDatabaseConnection.
            newInstallationCompleted.Visibility = newInstances.Contains(instanceSelection.SelectedInstance)
                ? Visibility.Visible
                : Visibility.Collapsed;
            upgradedInstallationCompleted.Visibility = upgradedInstances.Contains(instanceSelection.SelectedInstance)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        void SetupOctopus(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowDialog);
        }

        void SetupCluster(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowClusterDialog);
        }

        void SetupDatabaseConnection(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowDatabaseConfigurationDialog, false);
        }

        /// <summary>
        /// method is one of the setup launcher's dialog calls, taking the owner window and the
        /// instance name; its return value is not read. addToNewInstance picks which banner set
        /// records the name.
        /// </summary>
        void LaunchSetup(Func<Window, string, bool?> method, bool addToNewInstance = true)
        {
            // Kept before the dialog runs, because instanceSelection.Refresh below can change
            // SelectedInstance.
            var selected = instanceSelection.SelectedInstance;
            // The name is recorded before the dialog runs, so its banner appears whenever Refresh
            // later finds that instance with a configured database.
            if (addToNewInstance)
                newInstances.Add(instanceSelection.SelectedInstance);
            else
                upgradedInstances.Add(instanceSelection.SelectedInstance);

            method(Window.GetWindow(this), instanceSelection.SelectedInstance);
            // Reloads the instance list so instances the wizard created appear; the old selection
            // is put back only if that name is still in the list.
            instanceSelection.Refresh();
            if (instanceSelection.Instances.Any(i => i.InstanceName == selected))
                instanceSelection.SelectedInstance = selected;
            Refresh();
        }

        void ShowBindingsConfigurator(object sender, EventArgs e)
        {
            // The wizard starts from the model's current prefixes and SSL flag; the Refresh that
            // follows rebuilds the panel from the instance.
            bindingsLauncher.ShowDialog(Window.GetWindow(this), model.ListenPrefixes, model.ForceSsl, instanceSelection.SelectedInstance);
            Refresh();
        }

        void CopyMasterKey(object sender, EventArgs e)
        {
            // The dialog only displays the key returned by the model so it can be copied; nothing
            // is written.
            ExportTextDialog.ShowDialog(Window.GetWindow(this), "Master Key",
                @"Some information in the Octopus database, such as sensitive variables, NuGet feed credentials, and certificates used to communicate with Tentacles, is encrypted using the master key shown below. Without a copy of this master key, you won't be able to make use of any backups. Please save this key to a safe place.", model.GetMasterKey());
        }

        void BrowseCalvaDor(object sender, EventArgs eventArgs)
        {
            // The clicked control's DataContext must hold a Uri; any other value throws
            // InvalidCastException.
            BrowserHelper.Open((Uri) ((Control) sender).DataContext);
        }

        void StartServiceClicked(object sender, EventArgs e)
        {
            // Each service button passes the watcher's command list for that action, plus the logs
            // directory, to RunProcessDialog. None of them calls Refresh afterwards.
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetStartCommands(), "Starting Octopus service...", model.LogsDirectory);
        }

        void StopServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetStopCommands(), "Stopping Octopus service...", model.LogsDirectory);
        }

        void RestartServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetRestartCommands(), "Restarting Octopus service...", model.LogsDirectory);
        }

        void RepairServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetRepairCommands(), "Reinstalling the Octopus service...", model.LogsDirectory);
        }

        void ShowExporter(object sender, EventArgs e)
        {
            exportWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance);
            Refresh();
        }

        void ShowImporter(object sender, EventArgs e)
        {
            // The third argument chooses the regular import path; ShowImporterFor26 passes true.
            importWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance, false);
            Refresh();
        }

        void ShowImporterFor26(object sender, EventArgs e)
        {
            // When the import wizard invokes the callback, the name leaves upgradedInstances, so
            // the next Refresh hides the upgraded banner.
            importWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance, true, () => upgradedInstances.Remove(instanceSelection.SelectedInstance));
            Refresh();
        }

        void ShowProxy(object sender, EventArgs e)
        {
            proxyWizardLauncher.ShowDialog(Window.GetWindow(this), ApplicationName.Octopus, instanceSelection.SelectedInstance, model.ProxyConfiguration);
            Refresh();
        }

        void DeleteInstance(object sender, EventArgs e)
        {
            // The selection list is reloaded before Refresh, so a deleted instance drops out of
            // the list before the panel is rebuilt.
            deleteWizardLauncher.ShowDialog(Window.GetWindow(this), ApplicationName.Octopus, instanceSelection.SelectedInstance);
            instanceSelection.Refresh();
            Refresh();
        }

        void BrowseLogs(object sender, RoutedEventArgs e)
        {
            // Explorer opens the folder named by the model's path.
            Process.Start("explorer.exe", model.LogsDirectory);
        }

        void BrowseHome(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", model.HomeDirectory);
        }

        void BrowseNodeServerConfiguration(object sender, RoutedEventArgs e)
        {
            // Explorer is given the model's NodeServerConfigurationUri in the same way.
            Process.Start("explorer.exe", model.NodeServerConfigurationUri);
        }

        void PurchasePage(object sender, RoutedEventArgs e)
        {
            // The purchase address is built from the "Purchase" link key.
            BrowserHelper.Open(new Uri(OctoLink.Create("Purchase")));
        }

        void ConfigureLicense(object sender, EventArgs e)
        {
            // Refresh afterwards makes the panel reload from the instance.
            LicenseConfigurationDialog.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance, model.LogsDirectory);
            Refresh();
        }
    }
}
