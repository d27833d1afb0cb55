/*
 * Opens the web bindings wizard as a modal window over owner. The current listen prefixes, SSL
 * flag and instance name are copied into one WebBindingsWizardModel that both tabs share, so edits
 * made on the bindings tab are what the install tab applies. The method returns the window's
 * ShowDialog result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autofac;
using Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard.Views;
using Octopus.Manager.Server.Shared.CommonTabs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard
{
    public class WebBindingsWizardLauncher
    {
        /// <summary>
        /// Used on each call to resolve the command-line runner and a fresh ShellViewModel.
        /// </summary>
        readonly IComponentContext container;

        public WebBindingsWizardLauncher(IComponentContext container)
        {
            this.container = container;
        }

        public bool? ShowDialog(Window owner, IEnumerable<Uri> existingBindings, bool forceSsl, string selectedInstance)
        {
            var bindings = new WebBindingsWizardModel()
            {
                InstanceName = selectedInstance
            };
            // Each existing URI is added in order; an empty sequence starts the wizard with no
            // prefixes.
            foreach (var existingBinding in existingBindings)
            {
                bindings.AddListenPrefix(existingBinding);
            }

            bindings.ForceSsl = forceSsl;

            var wizard = new TabbedWizard();
            wizard.AddTab(new BindingsTab(bindings));
            // The install tab runs its work through the runner resolved here.
            wizard.AddTab(new InstallTab(bindings, container.Resolve<ICommandLineRunner>())
            {
                Header = "Configure",
                ReadyMessage = "That's all the information we need. When you click the button below, your Calvador will be configured and restarted.",
                SuccessMessage = "We're listening!",
                ExecuteButtonText = "Apply",
                Title = "Configuration"
            });

            var model = container.Resolve<ShellViewModel>();
            var shell = new ShellView("Octopus Web Bindings Wizard", model);
            shell.SetViewContent(wizard);
            shell.Height = 580;
            shell.Width = 890;
            // Setting Owner keeps the wizard above the manager window; ShowDialog blocks until it
            // closes and returns true, false or null.
            shell.Owner = owner;
            return shell.ShowDialog();
        }
    }
}
