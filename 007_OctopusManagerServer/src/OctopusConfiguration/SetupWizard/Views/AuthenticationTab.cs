using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Octopus.Manager.Server.Shared.Shell;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    /// <summary>
    /// The first administrator of a new server: user name, email and password.
    /// </summary>
    public class AuthenticationTab : TabView
    {
        public AuthenticationTab(OctopusSetupWizardModel model)
        {
            DataContext = model;
            Header = "Authentication";

            var username = new TextBox { Margin = new Thickness(0, 0, 0, 5) };
            username.SetBinding(TextBox.TextProperty, new Binding(nameof(OctopusSetupWizardModel.AdminUsername)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var email = new TextBox { Margin = new Thickness(0, 0, 0, 5) };
            email.SetBinding(TextBox.TextProperty, new Binding(nameof(OctopusSetupWizardModel.AdminEmail)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var password = new PasswordBox { Margin = new Thickness(0, 0, 0, 5) };
            password.PasswordChanged += (s, e) => model.AdminPassword = password.Password;

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "The administrator account you will sign in with.", Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new Label { Content = "Username" });
            panel.Children.Add(username);
            panel.Children.Add(new Label { Content = "Email" });
            panel.Children.Add(email);
            panel.Children.Add(new Label { Content = "Password" });
            panel.Children.Add(password);
            Content = panel;
        }
    }
}
