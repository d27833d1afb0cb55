/*
 * Builds and shows a modal two-tab export wizard, an options tab and a tab that runs the generated
 * export command, in a shell window owned by the caller. It returns the window's dialog result.
 */
using System.Windows;
using Autofac;
using Octopus.Manager.Server.OctopusConfiguration.ExportWizard.Views;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.ExportWizard
{
    public class ExportWizardLauncher
    {
        readonly IComponentContext container;

        public ExportWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, string selectedInstance)
        {
            // The object initializer runs after the model's constructor, so the chosen instance
            // replaces the default one the constructor sets.
            var model = new ExportWizardModel {InstanceName = selectedInstance};

            var wizard = new TabbedWizard();
            wizard.AddTab(new OptionsTab(model));
            wizard.AddTab(new InstallTab(model, container.Resolve<ICommandLineRunner>(), null, null)
            {
                Header = "Export",
                ReadyMessage =
                    "When you click the button below, data from your Calvador will be exported to the directory you selected.",
                SuccessMessage = "Export complete!",
                ExecuteButtonText = "Export",
                Title = "Export"
            });

            var shell = container.Resolve<ShellViewModel>();
            var window = new ShellView("Octopus Export Wizard", shell)
            {
                Height = 580,
                Width = 890
            };

            window.SetViewContent(wizard);
            // Setting the owner before ShowDialog keeps the wizard above the calling window.
            window.Owner = owner;
            return window.ShowDialog();
        }
    }
}
