/*
 * Creates an artifact record tied to an existing server task. It loads the task by id, rejects it
 * unless its name is one of three allowed task names, allocates a new artifact id, builds the
 * artifact with a default content attachment key and the command's space id, stores it and returns
 * it mapped to a resource. The task is checked before any id is allocated, so a rejected command
 * leaves the artifact store untouched.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Features.Artifacts.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using System;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Artifacts
{
    public class CreateArtifactCommandHandler : IHandleCommand<CreateArtifactCommand, CreateArtifactResponse>
    {
        readonly IDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore;
        readonly IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore;
        
        /// <summary>
        /// Matching uses Contains on this array, which is ordinal and case-sensitive, so a task
        /// named "deploy" or "Deployment" is rejected.
        /// </summary>
        readonly string[] validTaskNames = new [] {
            "AdHocScript",
            "Deploy",
            "RunbookRun"
        };

        public CreateArtifactCommandHandler(
            IDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore,
            IDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore)
        {
            this.artifactDocumentStore = artifactDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        public async Task<CreateArtifactResponse> Handle(CreateArtifactCommand command, CancellationToken cancellationToken)
        {
            // A missing task ends the command here with EntityNotFoundException, before any
            // artifact id is allocated.
            var serverTask = await serverTaskDocumentStore.GetOrNullAsync(command.ServerTaskId.Value, cancellationToken) ?? throw new EntityNotFoundException("Associated Server Task not found");

            if (!validTaskNames.Contains(serverTask.Name))
                throw new DomainException("An artifact can only relate to Deployment, RunBookRun or AdHocScript tasks.");
            
            var id = await artifactDocumentStore.AllocateId(cancellationToken);

            var artifact = Model.ServerTasks.Artifact.CreateWithDefaultContentAttachmentKey(id, serverTask, command.Filename);

            // The space id comes from the command, not from the server task.
            artifact.ChangeSpaceId(command.SpaceId);

            await artifactDocumentStore.Add(artifact, cancellationToken);
            return new CreateArtifactResponse(artifact.ToArtifactResource());
        }
    }
}
