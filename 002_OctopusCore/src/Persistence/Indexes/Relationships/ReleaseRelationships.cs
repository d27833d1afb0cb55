/*
 * Registers the documents linked to a release. These are its deployments, the variable set and
 * deployment process snapshots it points to, and the projects whose stored JSON names it.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Deletion;
using static Octopus.Core.Persistence.Deletion.RelationshipIdentifier;

namespace Octopus.Core.Persistence.Indexes.Relationships
{
    public class ReleaseRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            // Snapshots are matched by their own Id against ids held on the release. A release can
            // hold several library variable set snapshots, so their ids are collected and matched
            // in a single query with ArraySqlOperand.In. The project filter searches the JSON for
            // the key "ReleaseId" followed directly by the quoted release id. It only matches text
            // written in exactly that form.
            relationships
                .AddRelationship<Release, Deployment>(DeploymentToRelease,
                    (release, query) => query.Where("[ReleaseId] = @docId").Parameter("docId", release.Id))
                .AddRelationship<Release, VariableSet>(ReleaseToProjectVariableSetSnapshot,
                    (release, query) => query.Where("[Id] = @variableSetSnapshotId").Parameter("variableSetSnapshotId", release.ProjectVariableSetSnapshotId))
                .AddRelationship<Release, VariableSet>(ReleaseToLibraryVariableSetSnapshots,
                    (release, query) => query.Where("Id", ArraySqlOperand.In, release.LibraryVariableSetSnapshots.Select(s => s.VariableSetSnapshotId)))
                .AddRelationship<Release, DeploymentProcess>(ReleaseToDeploymentProcess,
                    (release, query) => query.Where("[Id] = @deploymentProcessId").Parameter("deploymentProcessId", release.ProjectDeploymentProcessSnapshotId))
                .AddRelationship<Release, Project>(ProjectAutoDeploymentReleaseOverrideToRelease,
                    (release, query) =>
                        query.Where("[JSON] LIKE @jsonPattern").LikeParameter("jsonPattern", $"\"ReleaseId\":\"{release.Id}\""));
        }
    }
}
