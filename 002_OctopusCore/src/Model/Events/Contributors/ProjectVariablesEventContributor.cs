/*
 * Turns the creation or change of a project's variable set into audit events. Each handler first
 * loads the owning project by the set's owner id, running the store as system, and then yields one
 * event from VariableSetEventContributor's builders.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Model.Events.Contributors;

public class ProjectVariablesEventContributor : DefaultEventContributor<ProjectVariables, VariableSetIdentifier>
{
    readonly IDocumentStore<Projects.Project, string> projectDocumentStore;

    public ProjectVariablesEventContributor(IDocumentStore<Projects.Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public override async IAsyncEnumerable<EventBuilder> Created(ProjectVariables document, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.AsSystemRunner("Auditing is a system-level concern and shouldn't be constrained by permissions")
            .GetAsync(document.OwnerId, cancellationToken);

        // A frozen set is reported as a snapshot event, and any other set as a creation event.
        if (document.IsFrozen)
            yield return VariableSetEventContributor.BuildVariablesSnapshottedEvent(document.SpaceId, project, document);
        else
            yield return VariableSetEventContributor.BuildVariablesCreatedEvent(document.SpaceId, project, document);
    }

    public override async IAsyncEnumerable<EventBuilder> Modified(ProjectVariables fromDocument, ProjectVariables toDocument, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.AsSystemRunner(null)
            .GetAsync(toDocument.OwnerId, cancellationToken);
        // The space id comes from the new document, but the set id comes from the earlier document
        // in its legacy string form.
        yield return VariableSetEventContributor.BuildVariablesModifiedEvent(toDocument.SpaceId, project.Name, project.Id, fromDocument.Id.ToLegacyStringId());
    }
}
