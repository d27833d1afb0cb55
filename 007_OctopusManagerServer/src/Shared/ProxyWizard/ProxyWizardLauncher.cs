using System.Windows;
using Autofac;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.ProxyWizard.Views;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.ProxyWizard
{
    /// <summary>
    /// Shows the proxy wizard for an instance, starting from the proxy settings it has now.
    /// </summary>
    public class ProxyWizardLauncher
    {
        readonly IComponentContext container;

        public ProxyWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, ApplicationName applicationName, string selectedInstance, IProxyConfiguration proxyConfiguration)
        {
            var model = new ProxyWizardModel(selectedInstance, proxyConfiguration);

            var wizard = new TabbedWizard();
            wizard.AddTab(new ProxyConfigurationTab(model) { Header = "Proxy Settings" });
            wizard.AddTab(new InstallTab(model, container.Resolve<ICommandLineRunner>())
            {
                Header = "Configure",
                ReadyMessage = "When you click the button below, the proxy settings will be applied and the " + applicationName + " service restarted.",
                SuccessMessage = "Proxy settings applied!",
                ExecuteButtonText = "Apply",
                Title = "Configuration"
            });

            var shell = new ShellView("Proxy Configuration Wizard", container.Resolve<ShellViewModel>()) { Height = 580, Width = 890 };
            shell.SetViewContent(wizard);
            shell.Owner = owner;
            return shell.ShowDialog();
        }
    }
}
