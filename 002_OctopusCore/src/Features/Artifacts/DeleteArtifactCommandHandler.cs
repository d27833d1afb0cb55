/*
 * Handles a delete-artifact command by loading the artifact with the command's id from the
 * document store and removing that loaded document, then returning an empty response. The lookup
 * has to come first because Remove is given the document itself rather than the id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Artifacts;

public class DeleteArtifactCommandHandler : IHandleCommand<Artifacts.MessageContracts.DeleteArtifactCommand, Artifacts.MessageContracts.DeleteArtifactResponse>
{
    readonly IDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore;

    public DeleteArtifactCommandHandler(IDocumentStore<Model.ServerTasks.Artifact, string> artifactDocumentStore)
    {
        this.artifactDocumentStore = artifactDocumentStore;
    }

    public async Task<Artifacts.MessageContracts.DeleteArtifactResponse> Handle(Artifacts.MessageContracts.DeleteArtifactCommand command, CancellationToken cancellationToken)
    {
        var artifact = await artifactDocumentStore.GetAsync(command.Id, cancellationToken);

        await artifactDocumentStore.Remove(artifact, cancellationToken);

        return new Artifacts.MessageContracts.DeleteArtifactResponse();
    }
}
