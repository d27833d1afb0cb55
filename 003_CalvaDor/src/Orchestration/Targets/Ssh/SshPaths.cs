/*
 * Builds the remote Unix paths for an SSH target by joining segments with "/". Tentacle paths
 * start at $HOME/.octopus, which is left unexpanded for the remote shell. The current instance
 * name is read on each access rather than cached. The working directory also includes the script
 * ticket's task ID, which ties each instance to one ticket; the Factory delegate takes that
 * ticket.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class SshPaths : ISshPaths
    {
        public const string DirectorySeperator = "/";
        public const string OctopusDirectory = "$HOME/.octopus";
        private readonly IApplicationInstanceSelector applicationInstance;
        private readonly IBundledPackageStore bundledPackageStore;
        private readonly ScriptTicket scriptTicket;

        public delegate SshPaths Factory(ScriptTicket scriptTicket);

        public SshPaths(
            IApplicationInstanceSelector applicationInstance,
            IBundledPackageStore bundledPackageStore,
            ScriptTicket scriptTicket)
        {
            this.applicationInstance = applicationInstance;
            this.bundledPackageStore = bundledPackageStore;
            this.scriptTicket = scriptTicket;
        }

        public virtual string TentacleHome
        {
            get { return BuildPath(OctopusDirectory, applicationInstance.GetCurrentInstance().InstanceName); }
        }

        public virtual string TentacleApplications
        {
            get { return BuildPath(OctopusDirectory, "Applications", applicationInstance.GetCurrentInstance().InstanceName); }
        }

        public virtual string TentacleJournal
        {
            get { return BuildPath(TentacleHome, "DeploymentJournal.xml"); }
        }

        public string CalamariInstallPath(BundledPackageDetails bundledPackage)
        {
            // Empty or null segments are dropped, so a package without a subfolder gives
            // TentacleHome/Calamari/<platform>/<version>.
            return BuildPath(new List<string> {TentacleHome, "Calamari", bundledPackage.PackageSubFolder, bundledPackage.Platform, bundledPackageStore.GetVersion(bundledPackage)}.Where(path => !string.IsNullOrEmpty(path)).ToArray());
        }

        public virtual string CalamariBaseInstallPath
        {
            get { return BuildPath(TentacleHome, "Calamari"); }
        }
        
        public virtual string WorkingDirectory
        {
            // Example: $HOME/.octopus/<instance>/Work/<taskId>.
            get { return BuildPath(TentacleHome, "Work", scriptTicket.TaskId); }
        }

        public string ApplicationInstanceName
        {
            get { return applicationInstance.GetCurrentInstance().InstanceName; }
        }

        /// <summary>
        /// Segments are joined as given, with no normalisation. A trailing slash yields a doubled
        /// separator, and a null segment becomes empty.
        /// </summary>
        public string BuildPath(params string[] paths)
        {
            return string.Join(DirectorySeperator, paths);
        }
    }
}
