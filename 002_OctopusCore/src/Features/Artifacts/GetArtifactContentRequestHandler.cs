/*
 * Returns an artifact's stored file contents along with its filename. The artifact document is
 * loaded first and a view-permission check runs on it. Only then is the attachment store read
 * using the artifact's content key. A missing attachment becomes an EntityNotFoundException rather
 * than a response with no contents.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Artifacts;

public class GetArtifactContentRequestHandler : IHandleRequest<Artifacts.MessageContracts.GetArtifactContentRequest, Artifacts.MessageContracts.GetArtifactContentResponse>
{
    readonly IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IAttachmentStore attachmentStore;
    
    public GetArtifactContentRequestHandler(IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore,
        IOctopusQueryExecutor queryExecutor, IAttachmentStore attachmentStore)
    {
        this.artifactDocumentStore = artifactDocumentStore;
        this.queryExecutor = queryExecutor;
        this.attachmentStore = attachmentStore;
    }

    public async Task<Artifacts.MessageContracts.GetArtifactContentResponse> Handle(Artifacts.MessageContracts.GetArtifactContentRequest request, CancellationToken cancellationToken)
    {
        var artifact = await artifactDocumentStore.GetAsync(request.Id, cancellationToken);
        // The check runs before the attachment read, so if it rejects the caller, no content is
        // loaded.
        AssertCanView(artifact);
        
        var artifactContents = attachmentStore.Get(artifact.ContentAttachmentKey.Value);

        if (artifactContents == null)
        {
            throw new EntityNotFoundException($"Attachment with key '{artifact.ContentAttachmentKey}' was not found.");
        }
        
        return new Artifacts.MessageContracts.GetArtifactContentResponse(artifact.Filename, artifactContents);
    }
    
    /// <summary>
    /// Access is checked on an ArtifactContent built from the artifact, using the checker the query
    /// executor supplies for that type.
    /// </summary>
    void AssertCanView(Model.ServerTasks.Artifact artifact) =>
        queryExecutor.GetAccessChecker<ArtifactContent>().AssertCanView(new ArtifactContent(artifact));
}
