/*
 * Builds and shows three variants of a setup wizard: a full initial setup, a cluster node setup
 * and a database-only setup. Each method resolves its dependencies from the injected container,
 * creates a fresh wizard model for the chosen instance and adds tabs that share that one model. It
 * finishes with an install tab, places the wizard in a shell window owned by the caller and
 * returns that window's dialog result. Nothing is kept between calls except the container, so each
 * dialog starts from new state.
 */
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using Autofac;
using Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard
{
    public class OctopusSetupWizardLauncher
    {
        /// <summary>
        /// Used only to resolve collaborators when a dialog is built, never at construction, so
        /// each dialog gets whatever the container supplies at that moment.
        /// </summary>
        readonly IComponentContext container;

        public OctopusSetupWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        /// <summary>
        /// Runs the full first-time setup, with the license, master key and authentication tabs
        /// that the other two variants leave out.
        /// </summary>
        public bool? ShowDialog(Window owner, string selectedInstance)
        {
            // Every tab below gets this same model instance, so values entered on one tab are the
            // ones the install tab later works from.
            var wizardModel = new InitialSetupWizardModel(container.Resolve<SqlServerExpressConfigurer>(), selectedInstance);
            var wizard = new TabbedWizard();
            wizard.AddTab(new LicenseTab(wizardModel));
            wizard.AddTab(new HomeTab(wizardModel));
            wizard.AddTab(new ServiceAccountTab(wizardModel));
            wizard.AddTab(new DatabaseTab(wizardModel));
            wizard.AddTab(new MasterKeyTab(wizardModel));
            wizard.AddTab(new WebPortalTab(wizardModel));
            wizard.AddTab(new AuthenticationTab(wizardModel));
            // The ports tab appears only for named instances; when selectedInstance equals the
            // default instance name for this application, the tab is skipped.
            if (selectedInstance != ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.CalvaDor))
                wizard.AddTab(new InstancePortsTab(wizardModel));
            // The install tab is added last, after every tab that fills in the model. This is the
            // only variant that sets a WarningMessage about the install script.
            wizard.AddTab(
                new InstallTab(
                    wizardModel,
                    container.Resolve<ICommandLineRunner>(),
                    null,
                    null)
                {
                    ReadyMessage = "That's all the information we need. When you click the button below, your new Calvador will be configured and started.",
                    WarningMessage = "The install script may expose sensitive information, such as passwords, in plain text. Review the script carefully to ensure it adheres to security best practices before execution.",
                    SuccessMessage =
                        "Installation successful. Happy deployments!"
                }
            );
            var viewModel = container.Resolve<ShellViewModel>();
            ShellView view = new ShellView("Octopus Setup Wizard", viewModel) { Height = 600, Width = 890 };
            view.SetViewContent(wizard);
            // Setting Owner ties the dialog to the calling window, and the nullable result of
            // ShowDialog is handed back unchanged.
            view.Owner = owner;
            return view.ShowDialog();
        }

        /// <summary>
        /// Has no license, master key or authentication tabs, but adds a ClusterTab between the
        /// database and web portal tabs.
        /// </summary>
        public bool? ShowClusterDialog(Window owner, string selectedInstance)
        {
            var wizardModel = new ClusterSetupWizardModel(container.Resolve<SqlServerExpressConfigurer>(),
                                                          selectedInstance);
            var wizard = new TabbedWizard();
            wizard.AddTab(new HomeTab(wizardModel));
            wizard.AddTab(new ServiceAccountTab(wizardModel));
            wizard.AddTab(new DatabaseTab(wizardModel));
            wizard.AddTab(new ClusterTab(wizardModel));
            wizard.AddTab(new WebPortalTab(wizardModel));
            if (selectedInstance != ApplicationInstanceRecord.GetDefaultInstance(ApplicationName.CalvaDor))
                wizard.AddTab(new InstancePortsTab(wizardModel));
            wizard.AddTab(
                new InstallTab(
                    wizardModel,
                    container.Resolve<ICommandLineRunner>(),
                    null,
                    succeeded => wizardModel.PostInstall = succeeded)
                {
                    ReadyMessage = "That's all the information we need. When you click the button below, your new Calvador will be configured and started.",
                    SuccessMessage = "Installation successful. Happy deployments!"
                });

            var viewModel = container.Resolve<ShellViewModel>();
            // This window is 20 units shorter than the full setup's 600-high window, and the
            // database-only dialog uses the same 580.
            ShellView view = new ShellView("Octopus Setup Wizard", viewModel) { Height = 580, Width = 890 };
            view.SetViewContent(wizard);
            view.Owner = owner;
            return view.ShowDialog();
        }

        public bool? ShowDatabaseConfigurationDialog(Window owner, string selectedInstance)
        {
            // Only the database tab comes before installation, and the ready message points users
            // to the Import tool for existing data.
            var wizardModel = new DatabaseOnlySetupWizardModel(container.Resolve<SqlServerExpressConfigurer>(), selectedInstance);
            var wizard = new TabbedWizard();
            wizard.AddTab(new DatabaseTab(wizardModel));
            wizard.AddTab(
                new InstallTab(
                    wizardModel,
                    container.Resolve<ICommandLineRunner>(),
                    null,
                    null)
                {
                    ReadyMessage = "That's all the information we need. When you click the button below, your new Calvador will be configured and started. Use the Import tool if you need to import from an existing export or backup.",
                    SuccessMessage = "Installation successful. Happy deployments!"
                });
            var viewModel = container.Resolve<ShellViewModel>();
            ShellView view = new ShellView("Octopus Setup Wizard", viewModel) { Height = 580, Width = 890 };
            view.SetViewContent(wizard);
            view.Owner = owner;
            return view.ShowDialog();
        }
    }

}
