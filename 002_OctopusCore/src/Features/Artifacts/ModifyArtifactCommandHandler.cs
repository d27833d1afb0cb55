/*
 * Handles ModifyArtifactCommand by loading the artifact and the server task it belongs to, copying
 * the task's project, environment and tenant ids onto the artifact, saving it, and returning it as
 * an API resource. Each of the three values is copied only when the task's value is non-null, so a
 * missing value on the task never clears one already on the artifact.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Features.Artifacts.Mapping;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
namespace Octopus.Core.Features.Artifacts
{
    public class ModifyArtifactCommandHandler : IHandleCommand<ModifyArtifactCommand, ArtifactResource>
    {
        readonly IDocumentStore<Artifact, string> artifactDocumentStore;
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        public ModifyArtifactCommandHandler(IDocumentStore<Artifact, string> artifactDocumentStore, IDocumentStore<ServerTask, string> serverTaskDocumentStore)
        {
            this.artifactDocumentStore = artifactDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }
        public async Task<ArtifactResource> Handle(ModifyArtifactCommand command, CancellationToken cancellationToken)
        {
            var artifact = await artifactDocumentStore.GetAsync(command.Id, cancellationToken);
            // The task is found through the artifact's own ServerTaskId, so the artifact has to be
            // loaded first.
            var serverTask = await serverTaskDocumentStore.GetAsync(artifact.ServerTaskId, cancellationToken);
            //retroactively fill missing data, genuinely ok to return null if not there
            if (serverTask.ProjectId is not null)
            {
                artifact.ProjectId = serverTask.ProjectId;
            }
            if (serverTask.EnvironmentId is not null)
            {
                artifact.EnvironmentId = serverTask.EnvironmentId;
            }
            if (serverTask.TenantId is not null)
            {
                artifact.TenantId = serverTask.TenantId;
            }
            // The update is saved before mapping, so the returned resource is built from the
            // artifact with its filled-in values.
            await artifactDocumentStore.Update(artifact, cancellationToken);
            return artifact.ToArtifactResource();
        }
    }
}
