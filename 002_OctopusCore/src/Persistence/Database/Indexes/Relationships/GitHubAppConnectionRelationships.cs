/*
 * Registers a link from a space's GitHub App connection to the projects that reference it, found
 * through raw SQL instead of a query filter.
 */
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

public class GitHubAppConnectionRelationships : IContributeRelationships
{
    public void ContributeRelationships(IHaveRelationships relationships)
    {
        // Matching is textual: a Project row counts when its JSON column is LIKE the connection id
        // as formatted by ToLikeParameter.
        relationships.AddRelationshipFromSql<SpaceGitHubAppConnection, Project>(
            RelationshipIdentifier.ProjectToGitHubAppConnection,
            gitHubAppConnection => $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {gitHubAppConnection.Id.Value.ToLikeParameter()}");
    }
}
