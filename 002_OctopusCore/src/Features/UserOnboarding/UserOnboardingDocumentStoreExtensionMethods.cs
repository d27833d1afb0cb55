/*
 * Two onboarding store helpers. GetForUser returns the record only when both its id and its owner
 * match, and throws not-found otherwise. GetOrCreate returns the first record owned by the user if
 * there is one; if not, it loads the user through the given delegate, builds a record with the
 * given factory and adds it to the store.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.UserOnboarding;

public static class UserOnboardingDocumentStoreExtensionMethods
{
    public static async Task<Model.Users.UserOnboarding> GetForUser(this IDocumentStore<Model.Users.UserOnboarding, UserOnboardingId> documentStore, UserOnboardingId userOnboardingId, UserId userId, CancellationToken cancellationToken)
    {
        var userOnboarding = await documentStore.Query()
            .Where(x => x.Id == userOnboardingId &&
                        x.UserId == userId)
            .FirstOrDefaultAsync(cancellationToken);

        if (userOnboarding == null)
        {
            // The same error is raised for a missing id and for an id owned by another user, so
            // callers cannot tell the two apart.
            throw new EntityNotFoundException();
        }

        return userOnboarding;
    }

    public static async Task<Model.Users.UserOnboarding> GetOrCreate(this IDocumentStore<Model.Users.UserOnboarding, UserOnboardingId> documentStore, UserId userId, Func<UserId, CancellationToken, Task<User>> getUser, Func<User, Model.Users.UserOnboarding> createUserOnboarding, CancellationToken cancellationToken)
    {
        var userOnboarding = await documentStore.Query()
            .Where(x => x.UserId == userId)
            .FirstOrDefaultAsync(cancellationToken);

        if (userOnboarding is not null)
        {
            return userOnboarding;
        }

        // The user is loaded only when no record exists, so the common path of an existing record
        // makes a single query.
        var user = await getUser(userId, cancellationToken);
        userOnboarding = createUserOnboarding(user);
        await documentStore.Add(userOnboarding, cancellationToken);

        return userOnboarding;
    }
}
