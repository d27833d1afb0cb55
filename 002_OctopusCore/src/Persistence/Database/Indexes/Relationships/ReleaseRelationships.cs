/*
 * Tells the relationship registry how to find the documents tied to a Release, each entry keyed by
 * a RelationshipIdentifier. Each entry pairs a related document type with a filter built from the
 * release: deployments pointing at the release, its project variable set snapshot, its deployment
 * process snapshot, and projects whose stored JSON mentions its id.
 */
using System.Linq;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class ReleaseRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Each AddRelationship call returns the registry, so the entries chain. The project
            // entry uses raw SQL instead of a query filter: it text-matches "ReleaseId":"<release
            // id>" inside the Project JSON column, passed as a LIKE parameter.
            relationships
                .AddRelationship<Release, Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>(RelationshipIdentifier.DeploymentToRelease,
                    (release, query) => query.Where(d => d.ReleaseId == release.Id))
                .AddRelationship<Release, VariableSet, VariableSetIdentifier>(RelationshipIdentifier.ReleaseToProjectVariableSetSnapshot,
                    (release, query) => query.Where(v => v.Id == new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId)))
                .AddRelationship<Release, DeploymentProcess, DeploymentProcessIdentifier>(RelationshipIdentifier.ReleaseToDeploymentProcess,
                    (release, query) => query.Where(d => d.Id == release.ProjectDeploymentProcessSnapshotId))
                .AddRelationshipFromSql<Release, Project>(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToRelease, release =>
                    $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {$"\"ReleaseId\":\"{release.Id}\"".ToLikeParameter()}");
        }
    }
}
