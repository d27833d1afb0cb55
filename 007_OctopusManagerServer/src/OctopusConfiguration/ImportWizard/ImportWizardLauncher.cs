/*
 * Builds and shows a modal two-tab wizard for importing or migrating data into a server instance.
 * One ImportWizardModel is shared by a source-selection tab and an execution tab, so values chosen
 * on the first tab drive the commands the second tab runs. The wizard is hosted in a ShellView
 * owned by the caller's window, and the optional callback runs after the dialog closes, whatever
 * its result.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Autofac;
using Octopus.Manager.Server.OctopusConfiguration.ImportWizard.Views;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.ImportWizard
{
    public class ImportWizardLauncher
    {
        private readonly IComponentContext container;

        public ImportWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, string selectedInstance, bool defaultToImport = false, Action? onCompletion = null)
        {
            // The model is created here and passed to both tabs, so they read and write the same
            // instance.
            var wizardModel = new ImportWizardModel { InstanceName = selectedInstance, IsMigrating = defaultToImport };

            var browseTab = new InstallTab(wizardModel, container.Resolve<ICommandLineRunner>(), new OptionsUserControl())
            {
                Header = "Import",
                ReadyMessage = "When you click the button below, data from will be imported into the Octopus Deploy server and the service restarted.",
                SuccessMessage = "Import complete!",
                Title = "Import",
                FinishOnSuccessfulExecution = () => !wizardModel.DryRun
            };
            // The binding has no explicit source, so ExecuteButtonText resolves against the tab's
            // inherited DataContext; ImportWizardModel raises that property's change whenever
            // DryRun flips.
            browseTab.SetBinding(InstallTab.ExecuteButtonTextProperty, new Binding("ExecuteButtonText"));

            var tabbedWizard = new TabbedWizard();
            tabbedWizard.AddTab(new ImportSourceTab(wizardModel));
            tabbedWizard.AddTab(browseTab);

            var viewModel = container.Resolve<ShellViewModel>();
            var shell = new ShellView("Octopus Import Wizard", viewModel)
            {
                Height = 680,
                Width = 890
            };

            shell.SetViewContent(tabbedWizard);

            shell.Owner = owner;
            var result = shell.ShowDialog();

            // This runs after ShowDialog returns true, false or null alike.
            if (onCompletion != null)
            {
                onCompletion();
            }

            return result;
        }
    }
}
