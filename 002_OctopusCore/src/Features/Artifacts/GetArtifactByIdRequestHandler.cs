/*
 * Answers a request for a single artifact by reading it by id from a read-only document store and
 * mapping it to the artifact resource carried in the response. The handler only reads and changes
 * nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Artifacts.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Artifacts;

public class GetArtifactByIdRequestHandler : IHandleRequest<Artifacts.MessageContracts.GetArtifactByIdRequest, Artifacts.MessageContracts.GetArtifactByIdResponse>
{
    readonly IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifacts;

    public GetArtifactByIdRequestHandler(IReadOnlyDocumentStore<Model.ServerTasks.Artifact, string> artifacts)
    {
        this.artifacts = artifacts;
    }

    /// <summary>
    /// Load and mapping happen in one expression, and there is no null check of its own, so an
    /// unknown id is handled however GetAsync handles it.
    /// </summary>
    public async Task<Artifacts.MessageContracts.GetArtifactByIdResponse> Handle(Artifacts.MessageContracts.GetArtifactByIdRequest request, CancellationToken cancellationToken)
        => new((await artifacts.GetAsync(request.Id, cancellationToken)).ToArtifactResource());
}
