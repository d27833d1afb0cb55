/*
 * Code-behind for a modal dialog where the user pastes a license key for one server instance. The
 * dialog binds to a LicenseConfigurationModel and selects its "License" rule set, so the model's
 * validity reflects the key checks. Apply runs the model's script in a process dialog and closes
 * the window only when the model is valid. The other two buttons open links in the browser.
 */
using System;
using System.Windows;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Links;

namespace Octopus.Manager.Server.OctopusConfiguration.LicenseConfiguration
{
    public partial class LicenseConfigurationDialog
    {
        private readonly LicenseConfigurationModel model;
        private readonly string logsDirectory;

        public LicenseConfigurationDialog(LicenseConfigurationModel model, string logsDirectory)
        {
            InitializeComponent();
            this.model = model;
            this.logsDirectory = logsDirectory;
            DataContext = this.model;
            // This selects the "License" rule set defined in the model's validator, so its key
            // rules take part in validation.
            model.PushRuleSet("License");

            LicenseTextBox.Focus();
        }

        /// <summary>
        /// Retrieves the license key entered by the user
        /// </summary>
        public string LicenseKey => model.LicenseKey;

        public static string? ShowDialog(Window owner, string instanceName, string logsDirectory)
        {
            var dialog = new LicenseConfigurationDialog(new(instanceName), logsDirectory) { Owner = owner };
            // The key is returned only when the dialog result is true; false or null gives null.
            return dialog.ShowDialog().GetValueOrDefault() ? dialog.LicenseKey : null;
        }

        void ApplyClicked(object sender, RoutedEventArgs e)
        {
            // When the model is invalid, nothing runs and the dialog stays open.
            if (model.IsValid)
            {
                // The final argument is passed as true to the process dialog.
                RunProcessDialog.ShowDialog(Window.GetWindow(this), model.GenerateScript(), "Configure Octopus License", logsDirectory, true);
                Close();
            }
        }

        void ControlCenter(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("ControlCenter")));
        }

        void UpgradeKey(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri(OctoLink.Create("LicenseUpgrade")));
        }
    }
}
