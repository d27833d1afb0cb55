/*
 * Creates users from either the public command, which returns an API resource, or the internal
 * command, which returns the stored user. Both paths choose which identities to attach: the
 * command's own, or else whatever the external user matchers find for the username. They then
 * share one creation routine, which rejects the reserved guest name, trims the input and calls the
 * user store as the injected internal principal. A failure result from the store is raised as a
 * DomainException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Users
{
    public class CreateUserCommandHandler : IHandleCommand<CreateUserCommand, UserResource>,
        IHandleCommand<CreateUserInternalCommand, IUser>
    {
        private readonly IOctopusUserStore userStore;
        /// <summary>
        /// Each matcher is asked about the username when a command supplies no identities, and null
        /// answers are dropped.
        /// </summary>
        private readonly IEnumerable<ICanMatchExternalUser> externalUserMatchers;
        
        private readonly ICreateUserResourceFromUser userResourceCreator;
        /// <summary>
        /// Passed to the store as the acting principal for every user this handler creates.
        /// </summary>
        private readonly IOctopusPrincipalInternal octopusPrincipalInternal;

        public CreateUserCommandHandler(
            IOctopusUserStore userStore,
            IEnumerable<ICanMatchExternalUser> externalUserMatchers,
            ICreateUserResourceFromUser userResourceCreator, IOctopusPrincipalInternal octopusPrincipalInternal)
        {
            this.userStore = userStore;
            this.externalUserMatchers = externalUserMatchers;
            
            this.userResourceCreator = userResourceCreator;
            this.octopusPrincipalInternal = octopusPrincipalInternal;
        }

        public async Task<UserResource> Handle(CreateUserCommand command, CancellationToken cancellationToken)
        {
            // Explicit identities win. A null or empty list falls back to matching external users
            // by username, so if no matcher answers, the array is empty.
            var identities = command.Identities != null && command.Identities.Any()
                ? command.Identities.Select(i => i.ToIdentity()).ToArray()
                : externalUserMatchers.Select(x => x.Match(command.Username, cancellationToken))
                    .WhereNotNull()
                    .ToArray();

            // IsActive is optional on the public command and defaults to active when unset.
            var user = await CreateUser(command.Username, command.DisplayName, command.EmailAddress, command.IsService,
                command.IsActive ?? true, command.Password, identities, cancellationToken);

            return userResourceCreator.Create(user);
        }

        public async Task<IUser> Handle(CreateUserInternalCommand command, CancellationToken cancellationToken)
        {
            // Same selection as the public path, but internal identities are already Identity
            // objects and need no conversion.
            var identities = command.Identities != null && command.Identities.Any()
                ? command.Identities.ToArray()
                : externalUserMatchers.Select(x => x.Match(command.Username, cancellationToken)).WhereNotNull()
                    .ToArray();

            return await CreateUser(command.Username, command.DisplayName, command.EmailAddress,
                command.IsService, command.IsActive, command.Password, identities, cancellationToken);
        }

        async Task<IUser> CreateUser(string username, string displayName, string emailAddress,
            bool isService, bool isActive,
            string? password, Identity[] identities, CancellationToken cancellationToken)
        {
            // The comparison ignores case, so "Guest" and "GUEST" are rejected as well.
            if (username.Equals("guest", StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException(
                    $"'{username}' username is reserved and can't be used to create new users.");
            }

            // Username and display name are trimmed. An email that NullIfNullOrWhitespace turns
            // into null is sent as an empty string, and an empty identity array is passed as null.
            var userResult =
                await userStore.CreateAsync(username.Trim(), displayName.Trim(),
                    emailAddress.NullIfNullOrWhitespace()?.Trim() ?? "",
                    identities: identities.Length == 0 ? null : identities,
                    cancellationToken: cancellationToken, isService: isService, isActive: isActive, password: password,
                    asPrincipal: octopusPrincipalInternal);
            // A failure result becomes a DomainException carrying its error text, and a success
            // yields the created user. Any other result type throws ArgumentOutOfRangeException
            // naming that type.
            return userResult switch
            {
                IFailureResult failure => throw new DomainException(failure.ErrorString),
                ISuccessResult<IUser> success => success.Value,
                _ => throw new ArgumentOutOfRangeException(nameof(userResult), "Unexpected result type: " + userResult.GetType().Name)
            };
        }
    }
}
