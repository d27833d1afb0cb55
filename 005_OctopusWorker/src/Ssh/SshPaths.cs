/*
 * Computes the remote directory layout used on SSH targets, all rooted at $HOME/.octopus and
 * joined with "/" whatever the worker's own platform. Every path is rebuilt on each read from the
 * current instance name, the bundled Calamari version and the script ticket's task id. $HOME is
 * left unexpanded for the remote shell.
 */
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Worker.Common;

namespace Octopus.Worker.Ssh
{
    public class SshPaths
    {
        public const string DirectorySeperator = "/";
        public const string OctopusDirectory = "$HOME/.octopus";

        readonly IApplicationInstanceSelector applicationInstance;
        readonly IBundledPackageStore bundledPackageStore;
        readonly ScriptTicket scriptTicket;

        public SshPaths(IApplicationInstanceSelector applicationInstance, IBundledPackageStore bundledPackageStore, ScriptTicket scriptTicket)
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

        public virtual string CalamariInstallPath
        {
            get { return BuildPath(TentacleHome, "Calamari", bundledPackageStore.GetVersion("Calamari")); }
        }

        public virtual string WorkingDirectory
        {
            // Each task gets its own folder, for instance $HOME/.octopus/Default/Work/T1 for
            // instance Default and task T1.
            get { return BuildPath(TentacleHome, "Work", scriptTicket.TaskId); }
        }

        public virtual string FilesDirectory
        {
            get { return BuildPath(TentacleHome, "Files"); }
        }

        public string BuildPath(params string[] paths)
        {
            // Parts are joined as given, with no trimming or duplicate removal, so BuildPath("a/",
            // "b") yields "a//b".
            return string.Join(DirectorySeperator, paths);
        }
    }
}
