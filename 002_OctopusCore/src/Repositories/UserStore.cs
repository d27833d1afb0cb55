/*
 * Reads, creates and updates user accounts in the relational store, together with the identities,
 * API keys, OIDC identities and security group ids attached to them. Simple lookups and
 * single-field updates each open their own read-committed transaction and dispose it before
 * returning, so every query is materialized first. Creation runs inside a unit of work resolved
 * from a child lifetime scope: CreateAsync calls CreateInternal for duplicate checks,
 * CreateUserInternal builds, validates and inserts the user, and the API key and OIDC identity
 * steps run only while the result is still a success. Identity and security-group changes load the
 * user, publish a UserIdentityChangedEvent through a separate unit of work, and then update and
 * commit the user.
 */
using System.Data;
using Autofac;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Data.SqlClient;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;
using Octopus.Time;
using IUserStore = Octopus.Data.Storage.User.IUserStore;
using User = Octopus.Core.Model.Users.User;

namespace Octopus.Core.Repositories;

/// <summary>
/// Implements three user store interfaces over one set of injected services. The lifetime scope is
/// only used to build child scopes that carry a principal, and the id allocator supplies ids for
/// new users and OIDC identities.
/// </summary>
public class UserStore(
    IRawRelationalStore relationalStore,
    IRawEventStore eventStore,
    ILicenseChecker licenseChecker,
    IClock clock,
    IUserGroupCollator userGroupCollator,
    ILifetimeScope lifetimeScope,
    IUserQuerier userQuerier,
    IIdAllocator idAllocator)
    : IOctopusUserStore, IUserStore, IUpdateableUserStore
{
    /// <summary>
    /// FirstOrDefault runs the query before the using declaration disposes the transaction, so the
    /// caller gets a loaded user, or null when no username matches.
    /// </summary>
    public IUser GetByUsername(string username)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);
        return transaction.Query<User>().Where(u => u.Username == username).FirstOrDefault();
    }

    /// <summary>
    /// Every user with that exact email address is returned, so the array can hold several users or
    /// be empty.
    /// </summary>
    public IUser[] GetByEmailAddress(string emailAddress)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);
        return transaction.Query<User>().Where(u => u.EmailAddress == emailAddress).ToList() // ToList to fix the return type to be IUser, not EmailFilteredUser, which is needed to map the dynamic proxies automaticaly
            .Cast<IUser>()
            .ToArray();
    }

    /// <summary>
    /// Login-style lookup: it uses partial matching, so the SQL fallback on ExternalId and Username
    /// can also apply, and it runs in its own transaction.
    /// </summary>
    public IUser[] GetByIdentity(Identity identityToMatch)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);

        return GetByIdentity(identityToMatch, transaction, IdentitySearchMode.PartialMatch);
    }

    /// <summary>
    /// The caller supplies the transaction so that this lookup can share a unit of work with a
    /// write. searchMode chooses between matching a whole identity and matching any single claim.
    /// </summary>
    public IUser[] GetByIdentity(Identity identityToMatch, IRawRelationalTransaction queryExecutor,
        IdentitySearchMode searchMode)
    {
        var provider = identityToMatch.IdentityProviderName;
        // Only identifying claims that have a non-blank value take part in matching. If an
        // identity has only blank or non-identifying claims, claimValues is empty and nothing can
        // match.
        var claimValues = identityToMatch.IdentityClaims
            .Where(c => c.IsIdentifyingClaim && !string.IsNullOrWhiteSpace(c.Value))
            .Select(c => c.Value)
            .ToList();

        // With no values, both query forms would find nothing, so the method returns early and
        // skips the database.
        if (claimValues.Count == 0)
        {
            return [];
        }

        // Get users via the Identity EF Core seen by the caller transaction so changes to identities can see identities that have not yet been committed.
        // (we can't see the outcome while in an uncommitted transaction, but we can see the changes to the identities table in EF Core if we are the same transaction).
        var query = queryExecutor.Query<User>();

        // Before adding a new identity we check for an exact match, and when logging in with just an external id we do a partial match on the identity.
        if (searchMode == IdentitySearchMode.ExactMatch)
        {
            // An exact match needs a stored identity from the same provider that has at least one
            // identifying claim, with every identifying claim value found among the incoming
            // values. For example, a stored identity with claims {a, b} matches incoming {a, b,
            // c}, but a stored identity with {a, d} does not.
            query = query.Where(
                u =>
                    u.Identities.Any(i =>
                        i.IdentityProviderName == provider &&
                        i.IdentityClaims.Where(c => c.IsIdentifyingClaim).Any() &&
                        i.IdentityClaims.Where(c => c.IsIdentifyingClaim).All(c => claimValues.Contains(c.Value))));
        }
        else
        {
            // A partial match needs only one claim value of any stored identity from that provider
            // to equal an incoming value. The claim's identifying flag is not checked on the
            // stored side.
            query = query.Where(
                u => u.Identities.Any(i => i.IdentityProviderName == provider &&
                                           i.IdentityClaims.Any(c => claimValues.Contains(c.Value))));
        }

        // The query is materialized here, so the fallback below can test whether anything was
        // found.
        var foundUsers = query.ToList();

        // EF Core does not allow LINQ queries over the underlying JSON documents in EF Core.
        // So we break out to a SQL query to find the users, and then load them. 
        if (foundUsers.None() && searchMode == IdentitySearchMode.PartialMatch)
        {
            // The fallback applies only to partial matching that found no users. Each claim value
            // adds one parameter that is compared with both ExternalId and Username. With two
            // values, the text becomes "... WHERE [ExternalId] = @si1 OR [Username] = @si1 OR
            // [ExternalId] = @si2 OR [Username] = @si2".
            var sqlQuery = "SELECT Id from [User]";
            var i = 1;
            var sqlParameters = new List<SqlParameter>();
            foreach (var value in claimValues)
            {
                // The first value opens the WHERE clause, and each later value is joined with OR,
                // so any single hit returns a row.
                sqlQuery += i == 1 ? " WHERE " : " OR ";
                var parameterName = $"si{i}";
                sqlQuery += $"[ExternalId] = @{parameterName} OR [Username] = @si{i}";
                sqlParameters.Add(new SqlParameter(parameterName, value));
                i++;
            }

            // The raw query returns only id strings. They are converted to UserId and then loaded
            // as full users through the same transaction.
            var userIds = Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions
                .SqlQueryRaw<string>(queryExecutor.DbContext.Database, sqlQuery, sqlParameters.ToArray())
                .ToArray()
                .Select(value => value.ToUserId())
                .ToArray();

            // If there are no ids, the method returns an empty array instead of calling LoadMany
            // with an empty list.
            if (userIds.None())
            {
                return [];
            }

            return queryExecutor.LoadMany<User, UserId>(userIds).Cast<IUser>().ToArray();
        }

        return foundUsers.Cast<IUser>().ToArray();
    }

    /// <summary>
    /// Synchronous entry point. It passes every argument unchanged to CreateAsync and converts the
    /// returned task with AsSync.
    /// </summary>
    public IResult<IUser> Create(string username, string displayName, string emailAddress,
        CancellationToken cancellationToken, ProviderUserGroups? providerGroups = null,
        IEnumerable<Identity>? identities = null, ApiKeyDescriptor? apiKeyDescriptor = null,
        bool isService = false, bool isActive = true, string? password = null, Guid? identificationToken = null,
        OidcIdentityDescriptor? oidcIdentityDescriptor = null,
        IOctopusPrincipal? asPrincipal = null)
    {
        return CreateAsync(username, displayName, emailAddress, cancellationToken,
            providerGroups,
            identities,
            apiKeyDescriptor,
            isService,
            isActive,
            password,
            identificationToken,
            oidcIdentityDescriptor,
            asPrincipal).AsSync();
    }

    /// <summary>
    /// Returns a failure result instead of throwing for expected problems such as duplicates, weak
    /// passwords, license limits or a conflicting API key. When asPrincipal is null, the child
    /// scope runs the work as the system runner.
    /// </summary>
    public async Task<IResult<IUser>> CreateAsync(string username, string displayName, string emailAddress,
        CancellationToken cancellationToken, ProviderUserGroups? providerGroups = null,
        IEnumerable<Identity>? identities = null, ApiKeyDescriptor? apiKeyDescriptor = null,
        bool isService = false, bool isActive = true, string? password = null, Guid? identificationToken = null,
        OidcIdentityDescriptor? oidcIdentityDescriptor = null,
        IOctopusPrincipal? asPrincipal = null)
    {
        // The result is assigned inside the unit-of-work delegate and read after Execute finishes,
        // so it has to be captured outside the lambda.
        IResult<IUser>? result = null;
        await using var childScope = SetupChildScope(asPrincipal as IOctopusPrincipalInternal);
        await childScope.Resolve<IUnitOfWorkExecutor>()
            .Execute<IOctopusRelationalTransaction, IDomainEventBroker>(async (transaction, domainEventBroker, ct) =>
            {
                // CreateInternal runs first. The later steps check the result type again, so a
                // failure at any step skips all the steps after it.
                result = await CreateInternal(transaction, username, displayName, emailAddress, identificationToken,
                    providerGroups,
                    identities, isService, isActive, password, domainEventBroker, ct);
                // user stays null when creation failed. The API key and OIDC steps that use it are
                // reached only on success.
                IUser? user = null;
                if (result is ISuccessResult<IUser> userResult)
                {
                    user = userResult.Value;
                }

                if (result is ISuccessResult<IUser>)
                {
                    if (apiKeyDescriptor != null)
                    {
                        // The new user's id is read through the IId<UserId> interface. If the key
                        // belongs to another user, the whole result becomes a failure, even though
                        // the user row was inserted earlier in this transaction.
                        if (await TryAddApiKey(transaction, ((Octopus.Data.Model.IId<UserId>)user!).Id, apiKeyDescriptor, ct) is IFailureResult apiKeyFailure)
                        {
                            result = Result<IUser>.Failed(apiKeyFailure.Errors);
                        }
                    }
                }

                if (result is ISuccessResult<IUser>)
                {
                    if (oidcIdentityDescriptor != null)
                    {
                        // An OIDC identity is attached to the newly created user only after any
                        // API key step has succeeded. A failure here replaces the result with the
                        // errors from that step.
                        if (await TryAddOidcIdentity(transaction, user, oidcIdentityDescriptor, ct) is IFailureResult oidcIdentityFailure)
                        {
                            result = Result<IUser>.Failed(oidcIdentityFailure.Errors);
                        }
                    }
                }
            }, cancellationToken, nameof(CreateAsync));

        return result;
    }

    /// <summary>
    /// Explicit implementation for IUpdateableUserStore. It always creates active users as the
    /// system runner, because isActive and asPrincipal are left at their defaults.
    /// </summary>
    async Task<IResult<IUser>> IUpdateableUserStore.CreateAsync(string username, string displayName, string emailAddress,
        CancellationToken cancellationToken, ProviderUserGroups? providerGroups, IEnumerable<Identity>? identities,
        ApiKeyDescriptor? apiKeyDescriptor, bool isService, bool allowExistingUser, string? password,
        Guid? identificationToken, OidcIdentityDescriptor? oidcIdentity)
    {
        // An existing user of that name is the result, not a failure, when the caller allows it.
        if (allowExistingUser && GetByUsername(username) is { } existingUser)
            return Result<IUser>.Success(existingUser);

        // If allowExistingUser is false, or no user has that name, normal creation runs.
        // CreateInternal then still rejects a taken username.
        return await CreateAsync(username, displayName, emailAddress, cancellationToken, providerGroups, identities,
            apiKeyDescriptor, isService, password: password, identificationToken: identificationToken,
            oidcIdentityDescriptor: oidcIdentity);
    }

    /// <summary>
    /// Adapter for IWriteQueryExecutor. Load and insert are passed as delegates so that a single
    /// static routine handles both transaction types.
    /// </summary>
    public Task<IResult> TryAddApiKey(IWriteQueryExecutor transaction, UserId userId,
        ApiKeyDescriptor apiKeyDescriptor, CancellationToken cancellationToken)
        => TryAddApiKey(id => transaction.LoadAsync<ApiKey>(id, cancellationToken)!, e => transaction.InsertAsync(e, cancellationToken), userId, apiKeyDescriptor);

    /// <summary>
    /// Same adapter for IRawWriteQueryExecutor. Its LoadAsync already returns a nullable ApiKey, so
    /// no null-forgiving operator is needed.
    /// </summary>
    public Task<IResult> TryAddApiKey(IRawWriteQueryExecutor transaction, UserId userId,
        ApiKeyDescriptor apiKeyDescriptor, CancellationToken cancellationToken)
        => TryAddApiKey(id => transaction.LoadAsync<ApiKey>(id, cancellationToken), e => transaction.InsertAsync(e, cancellationToken), userId, apiKeyDescriptor);

    /// <summary>
    /// Keys are stored under a document id derived from the key value. Adding the same key to the
    /// same user again succeeds without a write, so repeated calls are harmless.
    /// </summary>
    static async Task<IResult> TryAddApiKey(Func<string, Task<ApiKey?>> loadAsync, Func<ApiKey, Task> insertAsync, UserId userId,
        ApiKeyDescriptor apiKeyDescriptor)
    {
        // Looking up by the derived id lets a key be found without knowing which user owns it.
        var apiKeyDocumentId = ApiKey.GetDocumentId(apiKeyDescriptor.ApiKey);
        var existingApiKey = await loadAsync(apiKeyDocumentId);
        if (existingApiKey != null)
        {
            if (existingApiKey.UserId == userId)
            {
                // API key already valid for the user, no need to update or add.
                return Result.Success();
            }

            // Another user already uses this key.
            return Result.Failed("Please use a different api key.");
        }

        // A new ApiKey row is created for this user with the descriptor's purpose and key value,
        // and null for the third argument.
        var entity = ApiKey.Create(userId, apiKeyDescriptor.Purpose, null, apiKeyDescriptor.ApiKey);
        await insertAsync(entity);

        return Result.Success();
    }

    /// <summary>
    /// Errors become failure results instead of exceptions, so a bad OIDC descriptor turns
    /// CreateAsync into a failure and does not throw out of the unit of work.
    /// </summary>
    public async Task<IResult> TryAddOidcIdentity(IWriteQueryExecutor transaction, IUser serviceAccount,
        OidcIdentityDescriptor oidcIdentityDescriptor, CancellationToken cancellationToken)
    {
        try
        {
            // The id is allocated before the identity is constructed. If the constructor throws,
            // that id is allocated but never used.
            ServiceAccountOidcIdentity serviceAccountOidcIdentity = new ServiceAccountOidcIdentity(
                await idAllocator.AllocateIdAsync<ServiceAccountOidcIdentity, ServiceAccountOidcIdentityId>(
                    cancellationToken),
                serviceAccount,
                oidcIdentityDescriptor.Name,
                oidcIdentityDescriptor.Issuer,
                oidcIdentityDescriptor.Subject,
                oidcIdentityDescriptor.Audience
            );

            await transaction.InsertAsync(serviceAccountOidcIdentity, cancellationToken);
        }
        catch (DomainValidationException vex)
        {
            // Validation failures report the text of their result. Any other exception is reduced
            // to its message by the next handler.
            return Result.Failed(vex.Result.ToString());
        }
        catch (Exception e)
        {
            return Result.Failed(e.Message);
        }

        return Result.Success();
    }

    /// <summary>
    /// The returned scope belongs to the caller, and every caller here disposes it with await
    /// using.
    /// </summary>
    public ILifetimeScope SetupChildScope(IOctopusPrincipalInternal? principal = null)
    {
        // Registrations are added only to the child scope, so they override the parent's principal
        // and partitions just for work resolved from it.
        return lifetimeScope.BeginLifetimeScope(b =>
        {
            if (principal is null)
            {
                // In logic below, if you are creating/updating users, then you need to be a system runner to do it. 
                b.Register(ctx => ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner())
                    .As<IOctopusPrincipalInternal>()
                    .SingleInstance();
            }
            else
            {
                // When a principal is supplied, it is registered as is, and the unit of work runs
                // with that principal's permissions.
                b.RegisterInstance(principal).As<IOctopusPrincipalInternal>();
            }

            // Every space partition is registered, so work in this scope is not limited to a
            // single space.
            b.RegisterInstance(SpacePartitionsDefinition.AllPartitions())
                .As<SpacePartitionsDefinition>();
        });
    }

    /// <summary>
    /// Checks for duplicates before anything is built or an id is allocated. The username check
    /// comes first, so a name clash is reported even when an identity also conflicts.
    /// </summary>
    async Task<IResult<IUser>> CreateInternal(IOctopusRelationalTransaction transaction, string username,
        string displayName, string emailAddress, Guid? identificationToken, ProviderUserGroups? providerGroups,
        IEnumerable<Identity>? identities, bool isService, bool isActive,
        string? password, IDomainEventBroker domainEventBroker, CancellationToken cancellationToken)
    {
        // The check runs inside the creating transaction, so it sees users inserted earlier in the
        // same unit of work.
        var conflictingUser = await transaction.Query<User>().Where(u => u.Username == username)
            .FirstOrDefaultAsync(cancellationToken);
        if (conflictingUser != null)
        {
            // More graceful duplicate exception
            return Result<IUser>.Failed("This username has already been taken by someone else. Please use a different username.");
        }
        // Each supplied identity is checked with an exact match through a raw transaction that
        // wraps the same DbContext. The first identity that matches ends the check with a failure.
        if (identities != null && identities.Any(i => GetByIdentity(i, new RawRelationalTransaction(transaction.DbContext), IdentitySearchMode.ExactMatch).Any()))
        {
            // More graceful duplicate exception
            return Result<IUser>.Failed("A user with a matching external identity already exists.");
        }

        return await CreateUserInternal(transaction, username, displayName, emailAddress, identificationToken,
            identities,
            providerGroups, password, isService, isActive, domainEventBroker,
            cancellationToken);
    }

    /// <summary>
    /// Returns whether the password was valid. The user is written back only when validation also
    /// re-hashed the password; otherwise the transaction is disposed without a commit.
    /// </summary>
    public bool UpdatePassword(UserId userId, string password)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);

        var user = transaction.Load<User, UserId>(userId);
        if (user == null)
        {
            // An unknown id throws instead of returning false, which keeps "no such user" apart
            // from "wrong password".
            throw new ArgumentException("supplied user was not of the correct type");
        }

        var passwordValidated = user.ValidatePasswordAndReHashIfNeeded(password, out var updated);

        if (updated)
        {
            transaction.Update(user);
            transaction.Commit();
        }

        return passwordValidated;
    }


    /// <summary>
    /// Loads the user, sets IsActive and commits in one transaction. No event is published and no
    /// license check is made.
    /// </summary>
    public void EnableUser(UserId userId)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);

        var user = transaction.Load<User, UserId>(userId);

        user.IsActive = true;
        transaction.Update(user);

        transaction.Commit();
    }

    /// <summary>
    /// Mirror of EnableUser: it clears IsActive and commits.
    /// </summary>
    public void DisableUser(UserId userId)
    {
        using var transaction = relationalStore.BeginTransaction("UserStore", IsolationLevel.ReadCommitted);

        var user = transaction.Load<User, UserId>(userId);

        user.IsActive = false;
        transaction.Update(user);

        transaction.Commit();
    }

    /// <summary>
    /// Runs the async work on the thread pool and returns through AsSync, so synchronous callers
    /// can use it. If the identity already matches, the loaded user is returned with no event,
    /// update or commit.
    /// </summary>
    public IUser AddIdentity(UserId userId, Identity identity, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            using var transaction =
                await relationalStore.BeginTransactionAsync("UserStore", cancellationToken,
                    IsolationLevel.ReadCommitted);
            var user = await transaction.LoadRequiredAsync<User, UserId>(userId, cancellationToken);

            if (user.Identities.Any(i => i.Matches(identity)))
                return user;

            user.AddIdentities(identity);

            // External security groups are recalculated from the updated identities before the
            // change event is published and the user is saved.
            userGroupCollator.UpdateExternalSecurityGroupsIfRequired(user, cancellationToken);

            await using var childScope = SetupChildScope();
            // The event is published in its own unit of work in a system-runner child scope,
            // before this user transaction commits.
            await childScope.Resolve<IUnitOfWorkExecutor>().Execute<IMediator>(async (mediator, ct) =>
            {
                await mediator.Publish(new UserIdentityChangedEvent(user.Id), ct);
            }, cancellationToken, "AddIdentity");

            transaction.Update(user);

            await transaction.CommitAsync(cancellationToken);
            return user;
        }, cancellationToken).AsSync();
    }

    /// <summary>
    /// Replaces the first stored identity that matches the incoming one. If none matches, the
    /// identity is simply added, so the method also works as an add.
    /// </summary>
    public IUser UpdateIdentity(UserId userId, Identity identity, CancellationToken cancellationToken)
    {
        return Task.Run(async () =>
        {
            using var transaction =
                await relationalStore.BeginTransactionAsync("UserStore", cancellationToken,
                    IsolationLevel.ReadCommitted);
            var user = await transaction.LoadRequiredAsync<User, UserId>(userId, cancellationToken);

            var existingIdentity = user.Identities.FirstOrDefault(i => i.Matches(identity));
            // Removing before adding keeps a single entry for the identity instead of leaving the
            // old copy next to the new one.
            if (existingIdentity != null)
                user.RemoveIdentity(existingIdentity);

            user.AddIdentities(identity);

            userGroupCollator.UpdateExternalSecurityGroupsIfRequired(user, cancellationToken);

            await using var childScope = SetupChildScope();
            await childScope.Resolve<IUnitOfWorkExecutor>().Execute<IMediator>(async (mediator, ct) =>
            {
                await mediator.Publish(new UserIdentityChangedEvent(user.Id), ct);
            }, cancellationToken, "UpdateIdentity");

            transaction.Update(user);

            await transaction.CommitAsync(cancellationToken);
            return user;
        }, cancellationToken).AsSync();
    }

    /// <summary>
    /// CancellationToken.None is used, so this update cannot be cancelled once started. The group
    /// ids for only the named provider are cleared.
    /// </summary>
    public void ClearSecurityGroupIds(string provider, UserId userId)
    {
        var cancellationToken = CancellationToken.None;
        Task.Run(async () =>
        {
            using var transaction =
                await relationalStore.BeginTransactionAsync("UserStore", cancellationToken,
                    IsolationLevel.ReadCommitted);
            var user = await transaction.LoadRequiredAsync<User, UserId>(userId, cancellationToken);
            user.ClearSecurityGroupIds(provider);

            await using var childScope = SetupChildScope();
            await childScope.Resolve<IUnitOfWorkExecutor>().Execute<IMediator>(async (mediator, ct) =>
            {
                await mediator.Publish(new UserIdentityChangedEvent(user.Id), ct);
            }, cancellationToken, nameof(ClearSecurityGroupIds));

            transaction.Update(user);

            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken).AsSync();
    }

    /// <summary>
    /// Replaces the provider's group ids and records the supplied time of the change. It publishes
    /// the same identity-changed event and cannot be cancelled.
    /// </summary>
    public void SetSecurityGroupIds(string provider, UserId userId, IEnumerable<string> ids, DateTimeOffset updated)
    {
        var cancellationToken = CancellationToken.None;
        Task.Run(async () =>
        {
            using var transaction =
                await relationalStore.BeginTransactionAsync("UserStore", cancellationToken,
                    IsolationLevel.ReadCommitted);

            var user = await transaction.LoadRequiredAsync<User, UserId>(userId, cancellationToken);
            user.ChangeSecurityGroupIds(provider, ids, updated);

            await using var childScope = SetupChildScope();
            await childScope.Resolve<IUnitOfWorkExecutor>().Execute<IMediator>(async (mediator, ct) =>
            {
                await mediator.Publish(new UserIdentityChangedEvent(user.Id), ct);
            }, cancellationToken, nameof(SetSecurityGroupIds));

            transaction.Update(user);

            await transaction.CommitAsync(cancellationToken);
        }, cancellationToken).AsSync();
    }

    /// <summary>
    /// Builds the user, checks the identification token, password and license in order, and inserts
    /// only when every check passes. Any earlier failure returns before the insert, the audit event
    /// or the domain event.
    /// </summary>
    async Task<IResult<IUser>> CreateUserInternal(
        IOctopusQueryExecutor transaction,
        string username,
        string displayName,
        string emailAddress,
        Guid? identificationToken,
        IEnumerable<Identity>? identities,
        ProviderUserGroups? providerGroups,
        string? password,
        bool isService,
        bool isActive,
        IDomainEventBroker domainEventBroker,
        CancellationToken cancellationToken)
    {
        // The HashSet drops identities that are equal under Identity's equality, so duplicates in
        // the input are stored once.
        var identitiesSet = new HashSet<Identity>();
        if (identities != null)
            identitiesSet.AddRange(identities);

        // An id is always allocated, even for the guest user, whose id is overwritten below.
        var allocatedUserId =
            await idAllocator.AllocateIdAsync<User, UserId>(cancellationToken);
        var user = new User(allocatedUserId, username)
        {
            EmailAddress = emailAddress,
            IsActive = isActive,
            IsService = isService
        };

        user.ChangeDisplayName(displayName);

        user.ChangeIdentities(identitiesSet);

        if (identificationToken != null)
        {
            // The token must be unique across all users. If it is not, creation stops before the
            // token is set on the user.
            if (await transaction.Query<User>().Where(x => x.IdentificationToken == identificationToken).AnyAsync(cancellationToken))
            {
                return Result<IUser>.Failed("A user with this ExternalId already exists.");
            }
            user.ChangeIdentificationToken(identificationToken.Value);
        }

        // The username "guest" always receives the fixed GuestUserId instead of the allocated one.
        if (username == "guest")
        {
            user.Id = User.GuestUserId;
        }

        if (providerGroups != null)
        {
            // Initial group ids are stamped with the current UTC time from the injected clock.
            user.ChangeSecurityGroupIds(providerGroups.IdentityProviderName, providerGroups.GroupIds,
                clock.GetUtcTime());
        }

        try
        {
            if (isService)
            {
                // Service accounts set the password directly, without a strength check, and the
                // password may be null.
                user.SetPassword(password);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(password))
                {
                    // A person must have either a password or at least one external identity. For
                    // example, no password and no identities fails here, while no password and one
                    // identity continues.
                    if (identities == null || !identities.Any())
                    {
                        return Result<IUser>.Failed([
                            "A user without external logins must have a password"
                        ]);
                    }
                }

                // The UI requires a value for the password field so the first user is empty and needs generating
                // This is important since password auth is not allowed if password is set to null
                if (string.IsNullOrWhiteSpace(password))
                {
                    // The generated password is 20 characters long and still goes through the
                    // strength check below.
                    password = RandomStringGenerator.Generate(20);
                }

                // Ideally we'd throw exceptions from the person making the request, and this call validates
                // the password is strong enough etc. But this was a quick fix so we'd be able to remove
                // the `isService` boolean flag everywhere we go a password without checking the strength.
                user.ChangePasswordOnlyIfStrongEnough(password);
            }
        }
        catch (DomainException ex)
        {
            // Any exceptions we get must have come from the person making the request (i.e. Invalid password strength)
            return Result<IUser>.Failed([ex.Message]);
        }

        // The license is checked against the fully built user, just before insert, so a rejected
        // user is never written.
        if (!licenseChecker.CanSafelyAddUser(user))
        {
            return Result<IUser>.Failed(
                "Creating this user account would put this server beyond the license limits. Please contact your Octopus administrator to either disable some users, or increase the license limit.");
        }

        await transaction.InsertAsync(user, cancellationToken);

        // The audit event is stored through a transaction with full permissions, so recording it
        // does not depend on the creating principal's rights.
        var rawTransaction = transaction.AsUserWithAllPermissions();
        await eventStore.StoreAsync(rawTransaction,
            Event.Build(EventCategory.Created, null)
                .Append("User ").AppendReference(user.Username, user.Id)
                .Append(" has been created").ForModel(user),
            cancellationToken);

        // The domain event is published only after the insert and the audit event, so it carries
        // the final user, including the guest id when it applies.
        await domainEventBroker.Publish(new UserCreatedDomainEvent(user), cancellationToken);

        return Result<IUser>.Success(user);
    }


    /// <summary>
    /// Projects only the Id column, so full user documents are not loaded.
    /// </summary>
    static List<UserId> GetAllUserIds(IReadQueryExecutor rawTransaction)
    {
        return rawTransaction.Query<User>().Select(u => u.Id).ToList();
    }

    /// <summary>
    /// Returns whatever Load gives for the id through a transaction named for this method, and
    /// disposes that transaction before returning.
    /// </summary>
    public IUser GetById(UserId userId)
    {
        using var transaction =
            relationalStore.BeginTransaction("UserStore.GetById", IsolationLevel.ReadCommitted);
        return transaction.Load<User, UserId>(userId);
    }

    /// <summary>
    /// Passes the lookup to the injected querier and does not open a transaction of its own.
    /// </summary>
    public IUser GetByIdentificationToken(Guid identificationToken)
    {
        return userQuerier.GetByIdentificationToken(identificationToken);
    }

    public IEnumerable<IUser> GetAll()
    {
        using var transaction =
            relationalStore.BeginTransaction("UserStore.GetAll", IsolationLevel.ReadCommitted);

        // The results are not tracked and are loaded with split queries, then materialized before
        // the transaction is disposed.
        return transaction.Query<User>()
            .AsNoTracking()
            .AsSplitQuery()
            .ToList();
    }

    public IEnumerable<IUser> GetAllActive()
    {
        using var transaction =
            relationalStore.BeginTransaction("UserStore.GetAllActive", IsolationLevel.ReadCommitted);
        // Same loading strategy as GetAll, filtered in the database to users whose IsActive flag
        // is set.
        return transaction.Query<User>().AsNoTracking().AsSplitQuery().Where(u => u.IsActive).ToList();
    }
}
