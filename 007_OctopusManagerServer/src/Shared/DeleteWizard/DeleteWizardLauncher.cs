using System.Windows;
using Autofac;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.DeleteWizard
{
    /// <summary>
    /// Shows a one-page wizard that deletes the selected instance once the user confirms with the
    /// button.
    /// </summary>
    public class DeleteWizardLauncher
    {
        readonly IComponentContext container;

        public DeleteWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, ApplicationName applicationName, string selectedInstance)
        {
            var model = new DeleteWizardModel(selectedInstance);

            var wizard = new TabbedWizard();
            wizard.AddTab(new InstallTab(model, container.Resolve<ICommandLineRunner>())
            {
                Header = "Delete",
                Title = "Delete instance " + selectedInstance,
                ReadyMessage = "When you click the button below, the " + applicationName + " service of instance " + selectedInstance + " will be stopped and uninstalled, and the instance removed. Its database and home folder are kept.",
                SuccessMessage = "The instance has been deleted.",
                ExecuteButtonText = "Delete"
            });

            var shell = new ShellView("Delete Instance", container.Resolve<ShellViewModel>()) { Height = 480, Width = 700 };
            shell.SetViewContent(wizard);
            shell.Owner = owner;
            return shell.ShowDialog();
        }
    }
}
