/*
 * Configures an optional custom service account on the shared wizard model. The password is copied
 * into the model, and the confirmation box is compared against it on each confirmation change and
 * again on Next. The user name comes from an Active Directory object picker.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Octopus.CoreUtilities.Extensions;
using Octopus.Manager.Server.Shared.Dialogs;
using Octopus.Manager.Server.Shared.Shell;
using Octopus.Manager.Server.Util;
using Octopus.Shared.Util;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Window = System.Windows.Window;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    public partial class ServiceAccountTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public ServiceAccountTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();

            DataContext = this.model = model;
        }

        void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the primary password reaches the model; changing it does not re-run the match
            // check, which OnNext repeats.
            this.model.CustomServiceAccountPassword = PasswordBox.Password;
        }

        void PasswordConfirmationChanged(object sender, RoutedEventArgs e)
        {
            ConfirmPasswords();
        }

        public override void OnNext(CancelEventArgs e)
        {
            // A mismatch only blocks navigation when a custom account is in use.
            if (this.model.UseCustomServiceAccount && !ConfirmPasswords())
            {
                e.Cancel = true;
                return;
            }

            base.OnNext(e);
        }

        void SelectUser(object sender, RoutedEventArgs e)
        {
            try
            {
                // Domain membership chooses where the picker searches by default: the global
                // catalog when joined, the local computer otherwise.
                var connectedToDomain = ActiveDirectory.IsMachineConnectedToDomain();
                var objectPicker = new Tulpep.ActiveDirectoryObjectPicker.DirectoryObjectPickerDialog
                {
                    AllowedObjectTypes = Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.Users,
                    DefaultObjectTypes = Tulpep.ActiveDirectoryObjectPicker.ObjectTypes.Users,
                    AllowedLocations = Tulpep.ActiveDirectoryObjectPicker.Locations.All,
                    DefaultLocations = connectedToDomain ? Tulpep.ActiveDirectoryObjectPicker.Locations.GlobalCatalog : Tulpep.ActiveDirectoryObjectPicker.Locations.LocalComputer
                };

                if (objectPicker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var selectedObject = objectPicker.SelectedObject;
                    // The picked object's directory path is converted by
                    // ActiveDirectory.GetDomainName before being stored.
                    model.CustomServiceAccountUser = ActiveDirectory.GetDomainName(selectedObject.Path);
                }
            }
            catch (Exception ex)
            {
                // Picker or directory failures are shown in a dialog rather than propagated.
                ErrorDialog.ShowDialog("Select-User Error", ex, true);
            }
        }

        bool ConfirmPasswords()
        {
            // Ordinal comparison is case-sensitive, so "Secret" and "secret" do not match; the
            // error state is set on mismatch and cleared on match.
            if (!ConfirmPasswordBox.Password.Equals(PasswordBox.Password, StringComparison.Ordinal))
            {
                ConfirmPasswordErrorMessage.HasError = true;
                ConfirmPasswordErrorMessage.Error = "Passwords do not match";
                return false;
            }

            ConfirmPasswordErrorMessage.HasError = false;
            ConfirmPasswordErrorMessage.Error = null;

            return true;
        }
    }
}
