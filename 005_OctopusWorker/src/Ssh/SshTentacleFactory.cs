/*
 * Creates SshRemoteEndpointFacade instances for SSH targets. Each Create call builds a fresh
 * ConnectionScope from the shared SshClientFactory and gives it to the facade, which disposes it.
 * The artifact store, observer, paths, task context and command executor are shared by every
 * facade it creates.
 */
using Octopus.Diagnostics;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Scripting;
using Octopus.Worker.Ssh.Connectivity;
using Octopus.Shared.Tasks;
using Octopus.Worker.Common;
using ITaskContext = Octopus.Shared.Tasks.ITaskContext;

namespace Octopus.Worker.Ssh
{
    public class SshTentacleFactory
    {
        readonly SshClientFactory clientFactory;
        readonly SshCommandObserver observer;
        readonly IArtifactStore artifactStore;
        readonly SshPaths sshPaths;
        readonly ITaskContext taskContext;
        readonly IExecuteCommand executeCommand;

        public SshTentacleFactory(IArtifactStore artifactStore, SshClientFactory clientFactory, SshCommandObserver observer, SshPaths sshPaths, ITaskContext taskContext, IExecuteCommand executeCommand)
        {
            this.clientFactory = clientFactory;
            this.observer = observer;
            this.artifactStore = artifactStore;
            this.sshPaths = sshPaths;
            this.taskContext = taskContext;
            this.executeCommand = executeCommand;
        }

        public SshRemoteEndpointFacade Create()
        {
            // The caller owns the returned facade; disposing it releases this connection scope.
            return new SshRemoteEndpointFacade(artifactStore, new ConnectionScope(clientFactory), sshPaths, observer, taskContext, executeCommand);
        }
    }
}
