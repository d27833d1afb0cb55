using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

// ReSharper disable InconsistentNaming
[System.ComponentModel.DataAnnotations.Schema.Table("User")]
public class UserWithExternalId : Octopus.Data.Model.IId, Octopus.Data.Model.IId<string>, Octopus.Data.Model.ICanBePersisted
{
    /// <summary>
    /// The properties map the raw SQL columns of the User table, which are read before any
    /// identities are attached.
    /// </summary>
    public string Id { get; protected set; } = null!;
    public string ExternalId { get; protected set; } = null!;
    public string ExternalIdentifiers { get; protected set; } = null!;
}
// ReSharper restore InconsistentNaming

public class ExternalUserInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;
    private readonly IEnumerable<ICanMatchExternalUser> externalUserMatchers;
    private readonly IUserGroupCollator userGroupCollator;

    public ExternalUserInitializer(
        ILogger logger,
        IEnumerable<ICanMatchExternalUser> externalUserMatchers,
        IUserGroupCollator userGroupCollator)
    {
        this.logger = logger;
        this.externalUserMatchers = externalUserMatchers;
        this.userGroupCollator = userGroupCollator;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // Before we do anything in this transaction, find any users that have an external id so we can process those
        var transaction = await store.BeginTransactionAsync(nameof(ExternalUserInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        List<UserWithExternalId> users;
        using (transaction)
        {
            // Only rows with a non-null ExternalId are loaded; the list is read in full and this
            // transaction is closed before any row is changed.
            users = await transaction.DbContext.Database.SqlQueryRawAsync<UserWithExternalId>("SELECT [Id], [ExternalId], [ExternalIdentifiers] FROM dbo.[User] WHERE ExternalId IS NOT NULL", cancellationToken)
                .ToListAsync(cancellationToken);
        }
        // And process in a new transaction for each user. This guarantees that if there is an exception in the
        // matchers for a particular user, that other users can carry on processing, and we have the best chance to catch/report on the error.
        foreach (var user in users)
        {
            try
            {
                logger.Verbose("Checking groups for user {ExternalId}", user.ExternalId);
                // Each user gets a fresh transaction, so a failure rolls back only that user's
                // changes.
                transaction = await store.BeginTransactionAsync(nameof(ExternalUserInitializer), cancellationToken, IsolationLevel.ReadCommitted);
                using (transaction)
                {
                    // Caps all work for one user, including the matchers and the commit, at two
                    // minutes.
                    using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    var octopusUser = await transaction.LoadAsync<User, UserId>(user.Id.ToUserId(), cts.Token);

                    // if this user already has an identity we assume they were migrated on upgrade or on import
                    // invalid imports can occur during development when importing real external identities onto the server
                    if (!octopusUser.Identities.Any())
                    {
                        // Each matcher may return null for an id it does not recognize; null
                        // results are dropped.
                        var identities = externalUserMatchers.Select(e => e.Match(user.ExternalId, cts.Token)).Where(x => x is not null);
                        var identitiesArray = identities.ToArray();
                        // When no matcher recognizes the id, no identity is added, yet the
                        // ExternalId is still cleared below.
                        if (identitiesArray.Any())
                        {
                            octopusUser.AddIdentities(identitiesArray);
                            userGroupCollator.UpdateExternalSecurityGroupsIfRequired(octopusUser, cts.Token);
                            transaction.Update(octopusUser);
                        }
                    }

                    // Clearing ExternalId keeps the user from being selected again on the next
                    // start. The id is quoted by doubling single quotes, so an id such as O'Neil
                    // becomes 'O''Neil'.
                    await transaction.DbContext.Database.ExecuteNonQueryAsync($"UPDATE dbo.[User] SET ExternalId = null WHERE Id = '{user.Id?.Replace("'", "''")}'", cts.Token);

                    await transaction.CommitAsync(cts.Token);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown. The failed user's ExternalId is not cleared,
                // so they are tried again on the next start.
                logger.Error(ex, "Error matching identities for user {ExternalId}. We will attempt to match this user again next time the server is restarted or if they log in interactively.", user.ExternalId);
            }
        }
    }
}
