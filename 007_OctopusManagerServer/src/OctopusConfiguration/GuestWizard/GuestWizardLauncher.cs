/*
 * Builds and shows the guest access wizard as a modal window. One GuestWizardModel is shared by an
 * instructions tab and a configure tab inside a TabbedWizard. The wizard is hosted in a ShellView
 * resolved through the Autofac container, and the dialog result goes back to the caller.
 */
using System.Windows;
using Autofac;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.OctopusConfiguration.GuestWizard.Views;

namespace Octopus.Manager.Server.OctopusConfiguration.GuestWizard
{
    public class GuestWizardLauncher
    {
        readonly IComponentContext container;

        public GuestWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, bool guestLoginEnabled, string selectedInstance)
        {
            // The model constructor first sets InstanceName to the default instance, and the
            // initializer then replaces it with selectedInstance, even when that is null.
            var model = new GuestWizardModel()
            {
                GuestLoginEnabled = guestLoginEnabled,
                InstanceName = selectedInstance
            };

            var tabbedWizard = new TabbedWizard();
            tabbedWizard.AddTab(new InstructionsTab(model));
            tabbedWizard.AddTab(new InstallTab(model, container.Resolve<Octopus.Shared.Util.ICommandLineRunner>(), null, null)
            {
                Header = "Configure",
                ReadyMessage = "When you click the button below, your CalvaDor will be restarted.",
                SuccessMessage = "Configuration complete!",
                ExecuteButtonText = "Apply",
                Title="Configuration"
            });
            var shellViewModel = container.Resolve<ShellViewModel>();
            var view = new ShellView("Octopus Guest Access Wizard", shellViewModel)
            {
                Height = 580,
                Width = 890
            };

            view.SetViewContent(tabbedWizard);
            // Owner is set before ShowDialog so the modal window belongs to the caller's window,
            // and ShowDialog blocks until it closes.
            view.Owner = owner;

            return view.ShowDialog();
        }
    }
}
