using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Octopus.Manager.Server.Shared.Shell
{
    /// <summary>
    /// The manager's window: a top bar with the version (and, once enabled, the instance picker)
    /// above the content the caller sets.
    /// </summary>
    public class ShellView : Window
    {
        readonly ContentControl content = new ContentControl();
        readonly StackPanel instancePicker = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };

        public ShellView(string title, ShellViewModel model)
        {
            Title = title;
            Width = 890;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DataContext = model;

            var instances = new ComboBox { MinWidth = 200, DisplayMemberPath = "InstanceName", SelectedValuePath = "InstanceName" };
            instances.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("InstanceSelectionModel.Instances"));
            instances.SetBinding(ComboBox.SelectedValueProperty, new Binding("InstanceSelectionModel.SelectedInstance") { Mode = BindingMode.TwoWay });
            instancePicker.Children.Add(new Label { Content = "Instance:" });
            instancePicker.Children.Add(instances);

            var version = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            version.SetBinding(TextBlock.TextProperty, new Binding("VersionNumber") { StringFormat = "Version {0}" });
            var eap = new TextBlock { Text = "Early access", Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            eap.SetBinding(VisibilityProperty, new Binding("ShowEAPVersion") { Converter = new BooleanToVisibilityConverter() });

            var bar = new DockPanel { Margin = new Thickness(10) };
            var versionPanel = new StackPanel { Orientation = Orientation.Horizontal };
            versionPanel.Children.Add(version);
            versionPanel.Children.Add(eap);
            DockPanel.SetDock(versionPanel, Dock.Right);
            bar.Children.Add(versionPanel);
            bar.Children.Add(instancePicker);

            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            root.Children.Add(bar);
            root.Children.Add(content);
            Content = root;
        }

        public void EnableInstanceSelection()
        {
            instancePicker.Visibility = Visibility.Visible;
        }

        public void SetViewContent(UIElement view)
        {
            content.Content = view;
        }
    }
}
