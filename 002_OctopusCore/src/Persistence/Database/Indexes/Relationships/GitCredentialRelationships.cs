/*
 * Registers a relationship from git credentials to projects. A project is related when its stored
 * JSON matches the credential's ID, turned into a LIKE pattern by ToLikeParameter.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class GitCredentialRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationshipFromSql<GitCredential, Project>(
                RelationshipIdentifier.ProjectToGitCredential,
                gitCredential => $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {gitCredential.Id.ToLikeParameter()}");
        }
    }
}
