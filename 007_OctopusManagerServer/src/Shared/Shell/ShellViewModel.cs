/*
 * Supplies the shell window with the product version, an early-access flag and the instance
 * selection model received through its constructor.
 */
using Octopus.Core.Properties;
using Octopus.Core.Versioning;
using Octopus.Manager.Server.Infrastructure;


namespace Octopus.Manager.Server.Shared.Shell
{
    public class ShellViewModel : ViewModel
    {
        readonly InstanceSelectionModel instanceSelectionModel;

        public ShellViewModel(InstanceSelectionModel instanceSelectionModel)
        {
            this.instanceSelectionModel = instanceSelectionModel;
            VersionNumber = OctopusApplication.NuGetVersion;
            // Set from the running build's semantic version; the public setter lets it change
            // later.
            ShowEAPVersion = OctopusApplication.SemanticVersionInfo.IsEarlyAccessProgram();
        }

        public string VersionNumber { get; private set; }
        public bool ShowEAPVersion { get; set; }
        public InstanceSelectionModel InstanceSelectionModel => instanceSelectionModel;
    }
}
