/*
 * Code-behind for a setup wizard tab whose XAML bindings read the shared OctopusSetupWizardModel
 * through DataContext.
 */
namespace Octopus.Manager.Server.OctopusConfiguration.SetupWizard.Views {

    public partial class WebPortalTab : Shared.Shell.TabView
    {
        private readonly OctopusSetupWizardModel model;

        public WebPortalTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
        }
    }
}
