/*
 * Produces one Modified event when a deployment process changes, phrased around the owning project
 * rather than the process itself.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Events.Contributors;

public class DeploymentProcessEventContributor(IDocumentStore<Project, string> projectDocumentStore) : DefaultEventContributor<DeploymentProcess, DeploymentProcessIdentifier>
{
    public override async IAsyncEnumerable<EventBuilder> Modified(DeploymentProcess fromDocument, DeploymentProcess toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Loads the project by the new document's ProjectId through the all-permissions view, so
        // that its name and Id can be linked in the message.
        var project = await projectDocumentStore.AsUserWithAllPermissions().GetAsync(toDocument.ProjectId.Value, cancellationToken);

        yield return Event.Build(EventCategory.Modified, toDocument.SpaceId)
            .Append("Deployment process for ")
            .AppendReference(project.Name, project.Id)
            .Append(" was changed")
            .AlsoRelatesTo(toDocument.Id.ToLegacyStringId());
    }
}
