using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Octopus.Manager.Server.Shared.Shell;

namespace Octopus.Manager.Server.OctopusConfiguration.WebBindingsWizard.Views
{
    /// <summary>
    /// Edits the listen prefixes: add a prefix (an HTTPS one with a certificate from the machine's
    /// personal store), remove the selected one, and choose whether HTTP requests are redirected to
    /// HTTPS.
    /// </summary>
    public class BindingsTab : TabView
    {
        readonly WebBindingsWizardModel model;
        readonly TextBox newPrefixText = new TextBox { Text = "https://localhost:443/", Margin = new Thickness(0, 0, 5, 0) };
        readonly ComboBox certificateCombo = new ComboBox { MinWidth = 250, Margin = new Thickness(0, 0, 5, 0) };

        public BindingsTab(WebBindingsWizardModel model)
        {
            this.model = model;
            DataContext = model;
            Header = "Bindings";

            var list = new ListBox { Height = 160, Margin = new Thickness(0, 0, 0, 5) };
            list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(WebBindingsWizardModel.ListenPrefixes)));
            list.SetBinding(ListBox.SelectedItemProperty, new Binding(nameof(WebBindingsWizardModel.SelectedListenPrefix)) { Mode = BindingMode.TwoWay });

            var remove = new Button { Content = "Remove", Padding = new Thickness(10, 2, 10, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            remove.SetBinding(IsEnabledProperty, new Binding(nameof(WebBindingsWizardModel.HasSelectedListenPrefix)));
            remove.Click += (s, e) => model.RemoveListenPrefix(model.SelectedListenPrefix);

            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var certificate in store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey))
                    certificateCombo.Items.Add(new CertificateReference(certificate.Thumbprint, StoreName.My.ToString(), certificate.Subject + " (" + certificate.Thumbprint + ")"));
            }

            var add = new Button { Content = "Add", Padding = new Thickness(10, 2, 10, 2) };
            add.Click += (s, e) => AddPrefix();
            var addPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(add, Dock.Right);
            DockPanel.SetDock(certificateCombo, Dock.Right);
            addPanel.Children.Add(add);
            addPanel.Children.Add(certificateCombo);
            addPanel.Children.Add(newPrefixText);

            var forceSsl = new CheckBox { Content = "Redirect HTTP requests to HTTPS" };
            forceSsl.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(WebBindingsWizardModel.ForceSsl)) { Mode = BindingMode.TwoWay });
            forceSsl.SetBinding(IsEnabledProperty, new Binding(nameof(WebBindingsWizardModel.CouldForceSsl)));

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "The addresses the web portal listens on:", Margin = new Thickness(0, 0, 0, 5) });
            panel.Children.Add(list);
            panel.Children.Add(remove);
            panel.Children.Add(new TextBlock { Text = "New binding (and, for HTTPS, its certificate):", Margin = new Thickness(0, 0, 0, 5) });
            panel.Children.Add(addPanel);
            panel.Children.Add(forceSsl);
            Content = panel;
        }

        void AddPrefix()
        {
            if (!Uri.TryCreate(newPrefixText.Text, UriKind.Absolute, out var prefix) || (prefix.Scheme != "http" && prefix.Scheme != "https"))
            {
                MessageBox.Show(Window.GetWindow(this), "Please enter an address such as http://localhost:80/ or https://localhost:443/.", "Bindings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var certificate = prefix.Scheme == "https" ? certificateCombo.SelectedItem as CertificateReference : null;
            model.AddListenPrefix(prefix, certificate);
        }
    }
}
