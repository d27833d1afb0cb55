/*
 * Handles UploadArtifactContentCommand by loading the artifact, checking that the caller may
 * update its content, writing the incoming stream to the attachment store under the artifact's
 * content key, and storing an ArtifactContentModified event in the artifact's space. The access
 * check runs before both the write and the event, so if it throws, nothing is stored.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Artifacts.MessageContracts;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;
namespace Octopus.Core.Features.Artifacts
{
    public class UploadArtifactContentCommandHandler : IHandleCommand<UploadArtifactContentCommand, UploadArtifactContentResponse>
    {
        readonly IDocumentStore<Artifact, string> artifactDocumentStore;
        readonly IAttachmentStore attachmentStore;
        readonly IAccessChecker<ArtifactContent> accessChecker;
        readonly IEventStore eventStore;
        public UploadArtifactContentCommandHandler(IDocumentStore<Artifact, string> artifactDocumentStore, IAttachmentStore attachmentStore, IAccessChecker<ArtifactContent> accessChecker, IEventStore eventStore)
        {
            this.artifactDocumentStore = artifactDocumentStore;
            this.attachmentStore = attachmentStore;
            this.eventStore = eventStore;
            this.accessChecker = accessChecker;
        }
        public async Task<UploadArtifactContentResponse> Handle(UploadArtifactContentCommand command, CancellationToken cancellationToken)
        {
            var artifact = await artifactDocumentStore.GetAsync(command.Id, cancellationToken);
            // Access is checked against an ArtifactContent built from the artifact, not against
            // the artifact itself.
            accessChecker.AssertCanUpdate(new ArtifactContent(artifact));
            attachmentStore.Put(artifact.ContentAttachmentKey.Value, command.ContentStream);
            // The event text reads as the artifact type's display name, a space, a reference made
            // from its filename and Id, then " was modified".
            await eventStore.StoreAsync(Event.Build(EventCategory.ArtifactContentModified, artifact.SpaceId)
                .Append(artifact.GetType().DisplayName())
                .Append(" ")
                .AppendReference(artifact.Filename, artifact.Id)
                .Append(" was modified"), cancellationToken);
            return new UploadArtifactContentResponse();
        }
    }
}
