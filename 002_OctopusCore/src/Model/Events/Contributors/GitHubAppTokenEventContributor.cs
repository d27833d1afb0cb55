/*
 * Turns the creation, change or deletion of a GitHub app token into audit event builders, one
 * event per change, each naming the user who owns the token. All three overrides share one helper
 * that reads that user from the injected user store before yielding, so each event costs one store
 * read.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.Events.Contributors
{
    public class GitHubAppTokenEventContributor(IDocumentStore<User, UserId> userDocumentStore) : DefaultEventContributor<GitHubAppToken, GitHubAppTokenId>
    {
        /// <summary>
        /// Yields exactly one event, and awaits the user lookup first so the reference is ready
        /// before the builder is produced.
        /// </summary>
        public override async IAsyncEnumerable<EventBuilder> Created(GitHubAppToken document, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var user = await GetUserForToken(document, cancellationToken);
            yield return Event.Build(EventCategory.Created)
                .Append("GitHub app token was added for user ")
                .AppendReference(user);
        }

        public override async IAsyncEnumerable<EventBuilder> Modified(GitHubAppToken fromDocument, GitHubAppToken toDocument, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Reads the owner from the new version of the token, so the event names the user the
            // token belongs to after the change.
            var user = await GetUserForToken(toDocument, cancellationToken);
            yield return Event.Build(EventCategory.Modified)
                .Append("GitHub app token was updated for user ")
                .AppendReference(user);
        }

        public override async IAsyncEnumerable<EventBuilder> Deleted(GitHubAppToken document, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var user = await GetUserForToken(document, cancellationToken);
            yield return Event.Build(EventCategory.Deleted)
                .Append("GitHub app token was cleared for user ")
                .AppendReference(user);
        }

        private async Task<User> GetUserForToken(GitHubAppToken token, CancellationToken cancellationToken)
        {
            // Looks up the owner by the token's UserId through the store's
            // AsUserWithAllPermissions view and returns the result unchanged for AppendReference.
            return await userDocumentStore.AsUserWithAllPermissions().GetAsync(token.UserId, cancellationToken);
        }
    }
}
