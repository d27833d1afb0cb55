/*
 * Builds one Modified event for changed deployment settings, linking both the settings Id and the
 * project Id; the previous document is never read.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.Events.Contributors;

public class DeploymentSettingsEventContributor : DefaultEventContributor<DeploymentSettings, DeploymentSettingsIdentifier>
{
    public override async IAsyncEnumerable<EventBuilder> Modified(DeploymentSettings fromDocument, DeploymentSettings toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Nothing is looked up here, so the project link's text is the ProjectId's string form
        // rather than a project name.
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Modified, toDocument.SpaceId)
            .AppendReference("Deployment Settings", toDocument.Id)
            .Append(" has been modified for project ")
            .AppendReference($"{toDocument.ProjectId}", toDocument.ProjectId.Value);
    }
}
