/*
 * Finds projects linked to a space Git credential with raw SQL, comparing each project's JSON
 * column by LIKE with a parameter built from the credential's Id, so matching rests on the stored
 * JSON text.
 */
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database.Deletion;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships
{
    public class SpaceGitCredentialRelationships : IContributeRelationships
    {
        public void ContributeRelationships(IHaveRelationships relationships)
        {
            relationships.AddRelationshipFromSql<SpaceGitCredential, Project>(RelationshipIdentifier.ProjectToGitCredential,
                gitCredential => $"SELECT * FROM [dbo].[Project] WHERE [JSON] LIKE {gitCredential.Id.ToLikeParameter()}");
        }
    }
}
