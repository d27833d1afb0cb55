/*
 * Extends the user store with user creation, API key addition and simple user lookups. Create and
 * CreateAsync take the same parameters. Username, display name and email address are required.
 * Provider groups, identities, API key, password, identification token, OIDC identity and acting
 * principal are optional. A created user is a non-service user and is active unless the caller
 * says otherwise. Both forms return the user wrapped in a result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using Octopus.Data.Model.User;
using Octopus.Data.Storage.User;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Repositories
{
    public interface IOctopusUserStore : IUserStore
    {
        /// <summary>
        /// The cancellation token comes before the optional parameters, so callers must pass it
        /// even in the synchronous form.
        /// </summary>
        IResult<IUser> Create(string username,
            string displayName,
            string emailAddress,
            CancellationToken cancellationToken,
            ProviderUserGroups? providerGroups = null,
            IEnumerable<Identity>? identities = null,
            ApiKeyDescriptor? apiKeyDescriptor = null,
            bool isService = false,
            bool isActive = true,
            string? password = null,
            Guid? identificationToken = null,
            OidcIdentityDescriptor? oidcIdentityDescriptor = null,
            IOctopusPrincipal? asPrincipal = null);

        Task<IResult<IUser>> CreateAsync(string username,
            string displayName,
            string emailAddress,
            CancellationToken cancellationToken,
            ProviderUserGroups? providerGroups = null,
            IEnumerable<Identity>? identities = null,
            ApiKeyDescriptor? apiKeyDescriptor = null,
            bool isService = false,
            bool isActive = true,
            string? password = null,
            Guid? identificationToken = null,
            OidcIdentityDescriptor? oidcIdentityDescriptor = null,
            IOctopusPrincipal? asPrincipal = null);
        /// <summary>
        /// Adds an API key to a user inside a transaction that the caller owns. It returns a result
        /// rather than the key.
        /// </summary>
        Task<IResult> TryAddApiKey(IWriteQueryExecutor transaction, 
            UserId userId, 
            ApiKeyDescriptor apiKeyDescriptor, 
            CancellationToken cancellationToken);
        /// <summary>
        /// Same operation through a raw write executor instead of the Octopus write executor.
        /// </summary>
        Task<IResult> TryAddApiKey(IRawWriteQueryExecutor transaction,
            UserId userId,
            ApiKeyDescriptor apiKeyDescriptor,
            CancellationToken cancellationToken);
        /// <summary>
        /// GetAll, GetAllActive and GetById are synchronous. GetById looks a user up by UserId.
        /// </summary>
        IEnumerable<IUser> GetAll();
        IEnumerable<IUser> GetAllActive();
        IUser GetById(UserId userId);
    }
}
