/*
 * Tab view that uses the model object passed in as its data context.
 */
namespace Octopus.Manager.Server.Shared.ProxyWizard.Views
{
    public partial class ProxyConfigurationTab : Shell.TabView
    {
        public ProxyConfigurationTab(object model)
        {
            InitializeComponent();
            // Set after InitializeComponent, so any bindings in the loaded XAML resolve against
            // model.
            DataContext = model;
        }
    }
}
