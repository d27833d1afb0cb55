using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Octopus.Manager.Server.Shared.Shell;

namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views
{
    /// <summary>
    /// Joining a cluster: the cluster's master key, which must decrypt what the cluster's database
    /// holds.
    /// </summary>
    public class ClusterTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public ClusterTab(OctopusSetupWizardModel model)
        {
            this.model = model;
            DataContext = model;
            Header = "Master Key";

            var key = new TextBox { FontFamily = new System.Windows.Media.FontFamily("Consolas") };
            key.SetBinding(TextBox.TextProperty, new Binding(nameof(OctopusSetupWizardModel.MasterKey)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock { Text = "Paste the master key of the cluster this node joins (shown by the manager of an existing node).", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new Label { Content = "Master key" });
            panel.Children.Add(key);
            Content = panel;
        }

        public override void OnNext(CancelEventArgs e)
        {
            base.OnNext(e);
            if (e.Cancel) return;

            if (!model.SqlConfiguration.MasterKeyMatchesExistingDatabase(model.MasterKey))
            {
                e.Cancel = true;
                MessageBox.Show(Window.GetWindow(this), "This master key does not match the cluster's database.", Header, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
