/*
 * Updates an existing user's username, display name, email, active flag, identities and,
 * optionally, password, then saves the user and raises a domain event. Two commands share
 * ModifyUser. The public one converts identity resources to Identity values and maps the result to
 * a resource. The internal one passes its identities through and returns the user itself. Inside
 * ModifyUser the steps run in this order: load, apply changes, reject identities held by other
 * users, refresh external security groups, persist, publish.
 */
using System.Linq;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Repositories;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users;

public class ModifyUserCommandHandler : IHandleCommand<ModifyUserCommand, ModifyUserResponse>, IHandleCommand<ModifyUserInternalCommand, IUser>
{
    readonly IOctopusUserStore userStore;
    readonly IDocumentStore<Model.Users.User, UserId> userDocumentStore;
    readonly IUserGroupCollator userGroupCollator;
    readonly IDomainEventBroker domainEventBroker;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ICreateUserResourceFromUser userResourceCreator;

    public ModifyUserCommandHandler(IOctopusUserStore userStore,
                                    IDocumentStore<Model.Users.User, UserId> userDocumentStore,
                                    IUserGroupCollator userGroupCollator,
                                    IDomainEventBroker domainEventBroker,
                                    IUnitOfWorkExecutor unitOfWorkExecutor,
                                    ICreateUserResourceFromUser userResourceCreator)
    {
        this.userStore = userStore;
        this.userDocumentStore = userDocumentStore;
        this.userGroupCollator = userGroupCollator;
        this.domainEventBroker = domainEventBroker;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.userResourceCreator = userResourceCreator;
    }

    public async Task<ModifyUserResponse> Handle(ModifyUserCommand command, CancellationToken cancellationToken)
    {
        // A null Identities list stays null here; ModifyUser then replaces the user's identities
        // with an empty set.
        var identities = command.Identities?.Select(i => i.ToIdentity()).ToArray();
        var user = await ModifyUser(command.Id, command.Username, command.DisplayName, command.EmailAddress, command.IsActive, identities, command.Password, cancellationToken);

        return new ModifyUserResponse(userResourceCreator.Create(user));
    }

    public async Task<IUser> Handle(ModifyUserInternalCommand command, CancellationToken cancellationToken)
    {
        var user = await ModifyUser(command.Id, command.Username, command.DisplayName, command.EmailAddress, command.IsActive, command.Identities, command.Password, cancellationToken);
        return user;
    }

    async Task<Model.Users.User> ModifyUser(UserId userId,
                                     string username,
                                     string displayName,
                                     string emailAddress,
                                     bool isActive,
                                     Identity[]? identities,
                                     string? password,
                                     CancellationToken cancellationToken)
    {
        var user = await userDocumentStore.GetAsync(userId, cancellationToken);

        user.ChangeUsername(username);
        user.ChangeDisplayName(displayName);
        user.ChangeEmailAddress(emailAddress);
        user.ChangeIsActive(isActive);
        // Identities are replaced outright, not merged. A null array clears them all, and
        // ToHashSet drops duplicate entries before they reach the user.
        user.ChangeIdentities(identities?.ToHashSet() ?? []);

        // We do not clear out the password - only set it if it has a value
        if (!string.IsNullOrWhiteSpace(password))
        {
            // Only a non-blank password is applied; null, empty or whitespace leaves the stored
            // password as it is.
            user.ChangePasswordOnlyIfStrongEnough(password);
        }

        // This runs after the new identities are set, so it covers them. Any identity already held
        // by a different user throws before anything is saved.
        if (user.Identities.Any(i => IdentityExistsForAnotherUser(user.Id, i)))
            throw new DomainException("A user with a matching external login already exists.");

        // External group updating gets its own token, linked to the caller's and cancelled after
        // two minutes. The save below still uses the caller's original token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromMinutes(2));
        userGroupCollator.UpdateExternalSecurityGroupsIfRequired(user, cts.Token);
            
        await userDocumentStore.Update(user, cancellationToken);
        // The event is published only after the store update has completed, and it carries the
        // modified user.
        await domainEventBroker.Publish(new UserModifiedDomainEvent(user), cancellationToken);

        return user;
    }

    /// <summary>
    /// True when the store returns any user holding this identity whose id differs from userId. A
    /// match on the user being modified does not count.
    /// </summary>
    bool IdentityExistsForAnotherUser(UserId userId, Identity identity)
    {
        return userStore
            .GetByIdentity(identity)
            .Any(existingUser => existingUser.Id != userId);
    }
}
