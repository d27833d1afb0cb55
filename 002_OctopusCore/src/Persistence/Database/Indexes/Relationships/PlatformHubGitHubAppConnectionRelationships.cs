/*
 * Links a Platform Hub GitHub App connection to the Platform Hub connection configuration through
 * raw SQL instead of a query filter.
 */
using System.Runtime.CompilerServices;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.TinyTypes;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

public class PlatformHubGitHubAppConnectionRelationships : IContributeRelationships
{
    public void ContributeRelationships(IHaveRelationships relationships) =>
        relationships.AddRelationshipFromSql<PlatformHubGitHubAppConnection, PlatformHubConnectionConfiguration>(RelationshipIdentifier.PlatformHubConnectionConfigurationToGitHubAppConnection,
            gitHubAppConnection =>
                FormattableStringFactory.Create(
                    "SELECT * FROM [dbo].[Configuration] WHERE ID = {0} AND [JSON] LIKE {1}",
                    "platformhubconnection",
                    gitHubAppConnection.Id.Value.ToLikeParameter()));
}
