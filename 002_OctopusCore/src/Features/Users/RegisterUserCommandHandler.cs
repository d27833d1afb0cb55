using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Spaces;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Users;

/// <summary>
/// Registers a user from an invitation code. All checks and writes run under the same cluster-wide
/// mutex that session revocation uses, so user and team changes never interleave.
/// </summary>
public class RegisterUserCommandHandler(Octopus.Time.IClock clock,
                                       Model.Events.IEventStore eventStore,
                                        ILogger logger,
                                        ICreateUserResourceFromUser userResourceCreator,
                                        IDocumentStore<Invitation, CalvaDor.MessageContracts.Features.Users.InvitationId> invitationDocumentStore,
                                        IDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userDocumentStore,
                                        IDocumentStore<ConfigurableTeam, string> configurableTeamDocumentStore,
                                        DisposableCollection disposables,
                                        INonThrottledClusterWideMutex mutex,
                                        IOctopusAuthenticationConfigurationStore authenticationConfigurationStore,
                                        IDomainEventBroker domainEventBroker,
                                        IIdAllocator idAllocator,
                                        IOctopusDbContextProvider dbContextProvider)
    : IHandleCommand<RegisterUserCommand, RegisterUserResponse>
{
    public async Task<RegisterUserResponse> Handle(RegisterUserCommand command,
                                                   CancellationToken cancellationToken)
    {
        // Use a system wide mutex to ensure the creation and assignment of usernames/teams do not overlap. If they did,
        // we might create a user and add them to a team that was spuriously deleted (because the deleting request
        // hadn't check to see if the user existed).
        //
        // Also - preventing multiple users creation needed because the check for if the username exists is not a part
        // the same transaction as adding that user. It might be worth reviewing if this can or should be part of the
        // database transaction.
        disposables.Add(await mutex.Acquire("UserAndTeamCreationAndModification", cancellationToken));
        // Attempt to find the invitation as this is our proof (a second factor) that the registration should occur. Validate it.
        var invitation = await GetValidInvitation(command, cancellationToken);

        // The reserved-name check is case-insensitive. The uniqueness query below compares with
        // ==, so its case handling depends on the database.
        if ("guest".Equals(command.Username, StringComparison.OrdinalIgnoreCase))
            throw new DomainException($"'{command.Username}' username is reserved and can't be used to create new users.");

        // Make sure the username is not already used by someone else.
        if (await userDocumentStore.AsSystemRunner()
                                   .Query()
                                   .Where(u => u.Username == command.Username)
                                   .AnyAsync(cancellationToken))
            throw new DomainException("This username has already been taken by someone else. Please use a different username.");


        // An invitation without a space touches only system partitions. A space invitation needs
        // its space plus system, because users live in system and teams may live in either.
        var partitionsDefinition = invitation.SpaceId is null
            ? SpacePartitionsDefinition.SystemOnly()
            : SpacePartitionsDefinition.SpecificSpace(invitation.SpaceId).AddSystem();

        // Create the user and assign them to the relevant teams.
        var user = await CreateUser(command, partitionsDefinition, cancellationToken);
        // The user is saved before teams are updated. If a team update fails, the user already
        // exists and the invitation stays unused.
        await AddUserToTeams(user, invitation.AddToTeams.Select(t => t.TeamId), partitionsDefinition, cancellationToken);

        // Associate the invitation with the new user so that it cannot be used again.
        invitation.SetInvitedUser(user);
        // Marking the invitation as used comes last. Any earlier failure leaves the code usable
        // for another attempt.
        await invitationDocumentStore.Update(invitation,
            CommandOptions.AsSystemRunner().ForSpaceContext(partitionsDefinition),
            cancellationToken);

        return new RegisterUserResponse(userResourceCreator.Create(user), authenticationConfigurationStore.GetSessionTimeout(), user.IdentificationToken);
    }

    // Retrieve the invitation and perform a set of checks to confirm its validity. If during the checks it is found to
    // be invalid, throw a message that is helpful to the end user.
    async Task<Invitation> GetValidInvitation(RegisterUserCommand command,
                                              CancellationToken cancellationToken)
    {
        // Checks run from cheapest to costliest: a missing code first, then its format, then the
        // lookup.
        if (string.IsNullOrWhiteSpace(command.InvitationCode))
            throw new DomainException("Sorry, you will need to provide an invitation code in order to register. Please request an invitation code from your Octopus Administrator.");

        if (!Invitation.ValidateInviteCodeFormat(command.InvitationCode, out var error))
            throw new DomainException("Sorry, the code that you provided does not look like a valid invitation code. " + error);

        // Invitations can belong to any space, so the lookup searches every partition rather than
        // the caller's.
        var queryOptions = QueryOptions.AsSystemRunner().ForAllSpacePartitions();
        var invitation = await invitationDocumentStore.Query(queryOptions)
            .FirstOrDefaultAsync(i => i.InvitationCode == command.InvitationCode, cancellationToken);

        // NOTE: Be cautious about exposing this logging detail if this API is exposed.
        if (invitation == null)
        {
            logger.Information("Invitation code {InvitationCode} was not found", command.InvitationCode);
            // Missing, expired and already-used codes all return the same message, so the caller
            // cannot tell them apart. Only the log records which case it was.
            throw RegistrationDenied();
        }

        // NOTE: Be cautious about exposing this logging detail if this API is exposed.
        if (invitation.HasExpired(clock.GetUtcTime()))
        {
            logger.Information("Invitation code {InvitationCode} has expired as of {UtcTime}", command.InvitationCode, clock.GetUtcTime());
            throw RegistrationDenied();
        }

        // NOTE: Be cautious about exposing this logging detail if this API is exposed.
        if (invitation.InvitedUserId is not null)
        {
            logger.Information("Invitation code {InvitationCode} was already used to create user {InvitedUserId}", command.InvitationCode, invitation.InvitedUserId);
            throw RegistrationDenied();
        }

        return invitation;
    }

    // Create the user with the provided details, persist it and raise the related events.
    async Task<User> CreateUser(RegisterUserCommand command, SpacePartitionsDefinition partitionsDefinition, CancellationToken cancellationToken)
    {
        // The ID for the user needs to be generated before creation of the user.
        var generatedId = await idAllocator.AllocateIdAsync<User, CalvaDor.MessageContracts.Features.Users.UserId>(cancellationToken);
        // Create the user.
        var user = new User(generatedId, command.Username);
        // The password is set only if it is strong enough. Whether a weak password throws or is
        // silently skipped is decided by User.
        user.ChangeEmailAddress(command.EmailAddress);
        user.ChangeDisplayName(command.DisplayName);
        user.ChangePasswordOnlyIfStrongEnough(command.Password);
        // Identities are optional. Converting them to a set collapses duplicates before they are
        // assigned.
        if (command.Identities != null)
        {
            // Create the user with identities
            var identities = command.Identities.Select(i => i.ToIdentity()).ToHashSet();
            user.ChangeIdentities(identities);
        }

        // Auditing is turned off here because a dedicated Created event with the invitation code
        // is stored further down.
        await userDocumentStore.WithoutAuditing()
                               .AsSystemRunner()
                               .ForSpaceContext(partitionsDefinition)
                               .Add(user, cancellationToken);

        // Changes are saved before the domain event is published, so handlers of that event can
        // already read the user.
        await (await dbContextProvider.GetAsync(cancellationToken)).SaveChangesAsync(cancellationToken);

        await domainEventBroker.Publish(new UserCreatedDomainEvent(user), cancellationToken);

        // Raise an event that the user was created.
        var builder = Event.Build(EventCategory.Created)
            .Append("User ")
            .AppendReference(user.Username, user.Id)
            .Append(" has registered using invite code " + command.InvitationCode);
        await eventStore.StoreAsync(builder, cancellationToken);

        return user;
    }

    // Add the user into the team, and raise an audit event that the user was added.
    async Task AddUserToTeams(User user,
                              IEnumerable<CalvaDor.MessageContracts.Features.Teams.TeamId> teamIds,
                              SpacePartitionsDefinition partitionsDefinition,
                              CancellationToken cancellationToken)
    {
        // Duplicate team ids are removed, so a team listed twice in the invitation gets one member
        // addition and one audit event.
        var teamArray = teamIds.Select(t => t.Value).Distinct().ToArray();
        var queryOptions = QueryOptions.AsSystemRunner().ForSpaceContext(partitionsDefinition);
        // Ids that do not match a team in the chosen partitions are left out of the result. Those
        // teams are skipped without any error.
        var teams = await configurableTeamDocumentStore
            .GetManyAsync(teamArray, queryOptions, cancellationToken);

        foreach (var team in teams)
        {
            team.AddTeamMember(user.Id);
            await configurableTeamDocumentStore.Update(team,
                CommandOptions.AsSystemRunner().ForSpaceContext(partitionsDefinition),
                cancellationToken);
            // Each audit event is tagged with the team's own space, which is null for system
            // teams.
            var builder = Event.Build(EventCategory.Modified, team.SpaceId)
                .Append("User ")
                .AppendReference(user.Username, user.Id)
                .Append(" was added to the team ")
                .AppendReference(team.Name, team.Id);
            await eventStore.StoreAsync(builder, cancellationToken);
        }
    }

    /// <summary>
    /// Shared by every denial path so they all produce the same text.
    /// </summary>
    internal static DomainException RegistrationDenied()
        => new DomainException("The invitation code that you provided could not be found or has expired. Please request a new invitation code from your Octopus Administrator.");
}
