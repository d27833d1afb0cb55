/*
 * Applies a modify-space command to a stored space and returns a resource built from the result.
 * Map validates the requested values, changes the space in place and writes Space Manager role and
 * team changes through a separate executor that is scoped to this space. It checks that the
 * default flag stays unique, the name stays unique among non-private spaces, and the slug stays
 * unique. After Map returns, Handle saves the space and publishes a SpaceModifiedDomainEvent. An
 * audit event is stored for each role created or deleted and for each change to the Space Managers
 * team's members.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Features.Spaces.Events;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Spaces;

using Octopus.Core.Extensions; // inside the namespace, so its query wrappers win over the EF ones of the same names

public class ModifySpaceCommandV1Handler : IHandleCommand<ModifySpaceCommandV1, ModifySpaceResponseV1>
{
    private readonly IDocumentStore<Space, string> spaceDocumentStore;
    private readonly ICreateSpaceResourceFromSpace spaceResourceCreator;
    private readonly IOctopusQueryExecutor queryExecutor;
    private readonly IDomainEventBroker domainEventBroker;
    private readonly IDocumentStore<ScopedUserRole, string> scopedUserRoles;
    private readonly IEventStore eventStore;
    private readonly ISpacesCache spacesCache;
    private readonly IdExistenceChecker existenceChecker;

    public ModifySpaceCommandV1Handler(
        IDocumentStore<Space, string> spaceDocumentStore,
        ICreateSpaceResourceFromSpace spaceResourceCreator,
        IOctopusQueryExecutor queryExecutor,
        IDomainEventBroker domainEventBroker,
        IDocumentStore<ScopedUserRole, string> scopedUserRoles,
        IEventStore eventStore,
        ISpacesCache spacesCache,
        IdExistenceChecker existenceChecker)
    {
        this.spaceDocumentStore = spaceDocumentStore;
        this.spaceResourceCreator = spaceResourceCreator;
        this.queryExecutor = queryExecutor;
        this.domainEventBroker = domainEventBroker;
        this.scopedUserRoles = scopedUserRoles;
        this.eventStore = eventStore;
        this.spacesCache = spacesCache;
        this.existenceChecker = existenceChecker;
    }

    public async Task<ModifySpaceResponseV1> Handle(ModifySpaceCommandV1 command, CancellationToken cancellationToken)
    {
        // The space's own Space Managers team must stay in the requested list. If it were left
        // out, the reconciliation in Map would revoke its role.
        if (!command.SpaceManagersTeams.Contains(Team.SpaceManagersTeamIdFor(command.Id)))
        {
            throw new DomainException("Space Managers team can't be removed from the list of space managers.");
        }

        var space = await spaceDocumentStore.GetAsync(command.Id.Value, cancellationToken);

        // Map runs before Update so that any DomainException from validation is thrown before the
        // space is saved. Role and team writes made inside Map do not go through this Update.
        await Map(space, command.Name, command.Slug, command.Description, command.IsDefault, command.TaskQueueStopped, command.SpaceManagersTeams, command.SpaceManagersTeamMembers, cancellationToken);
        await spaceDocumentStore.Update(space, cancellationToken);

        var spaceModifiedEvent = new SpaceModifiedDomainEvent(space);
        // The event is published only after the space has been updated, and it carries the
        // modified space.
        await domainEventBroker.Publish(spaceModifiedEvent, cancellationToken);

        var spaceResource = await spaceResourceCreator.Create(space, cancellationToken);

        return new ModifySpaceResponseV1(spaceResource);
    }

    private async Task Map(Space target, string name, SpaceSlug slug, string? description, bool isDefault, bool taskQueueStopped, ReferenceCollection spaceManagersTeams,
        ReferenceCollection<UserId> spaceManagersTeamMembers, CancellationToken cancellationToken)
    {
        await spacesCache.Populate(cancellationToken);

        // This check runs only when the space is being made the default. Because the target itself
        // is excluded, saving a space that is already the default passes.
        if (isDefault && await queryExecutor.Query<Space>().Where(s => s.IsDefault && s.Id != target.Id).AnyAsync(cancellationToken))
            throw new DomainException("Setting this space as default would result in more than one default space.");

        // Name uniqueness is enforced only for non-private spaces. Because the target is excluded,
        // keeping the current name is allowed.
        if (!target.IsPrivate && await queryExecutor.Query<Space>().Where(s => s.Name == name && s.Id != target.Id).AnyAsync(cancellationToken))
            throw new DomainException("A space with this name already exists. Please choose a different name.");

        target.ChangeName(name);

        // A null slug keeps the current slug. The uniqueness query runs only when the slug really
        // changes.
        if (slug != target.Slug && slug is not null)
        {
            if (await SpaceWithSameSlugExists(target.Id, slug, cancellationToken))
                throw new DomainException("A space with this slug already exists. Please choose a different slug.");

            target.ChangeSlug(slug);
        }

        target.ChangeDescription(description);
        target.ChangeDefault(isDefault);

        // StopTaskQueue or StartTaskQueue is called only when the requested state differs from the
        // current one, so nothing happens when they match.
        if (taskQueueStopped != target.TaskQueueStopped)
        {
            if (taskQueueStopped)
                target.StopTaskQueue();
            else
                target.StartTaskQueue();
        }

        var spaceId = target.Id.ToSpaceId();
        var unrestrictedAccessToSpaceDocumentStore = spaceDocumentStore.AsUserWithAllPermissions().ForSpace(spaceId);
        // Reads which team ids currently hold the "userroles-spacemanager" role in this space. The
        // read goes through the all-permissions view scoped to the space.
        var currentSpaceManagerTeamIds = await scopedUserRoles.AsUserWithAllPermissions().ForSpace(spaceId).Query()
            .AsSingleQuery()
            .Where(scopedUserRole => scopedUserRole.UserRoleId == "userroles-spacemanager")
            .Select(scopedUserRole => scopedUserRole.TeamId)
            .ToArrayAsync(cancellationToken);

        // This is a set difference in both directions. For example, with requested {A, B} and
        // current {B, C}, A gets the role and C loses it, while B is left alone.
        var idsOfSpaceManagersTeamsToAdd = spaceManagersTeams.Except(currentSpaceManagerTeamIds).ToArray();
        var idsOfSpaceMangersTeamsToRemove = currentSpaceManagerTeamIds.Except(spaceManagersTeams).ToArray();

        // Teams are loaded across all partitions because a team may be system-scoped, with no
        // space of its own, rather than belonging to this space.
        var allTeamsQueryExecutor = spaceDocumentStore.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).GetQueryExecutor();

        var spaceManagerTeamsToAdd = await allTeamsQueryExecutor.LoadManyRequiredAsync<Team, string>(idsOfSpaceManagersTeamsToAdd, cancellationToken);
        var spaceManagerTeamsToRemove = await allTeamsQueryExecutor.LoadManyRequiredAsync<Team, string>(idsOfSpaceMangersTeamsToRemove, cancellationToken);

        var unrestrictedAccessToSpaceTransaction = unrestrictedAccessToSpaceDocumentStore.GetQueryExecutor();

        // Grants are awaited one at a time, and all of them finish before any revocation starts.
        foreach (var team in spaceManagerTeamsToAdd)
        {
            await GiveTeamSpaceManagersAccess(unrestrictedAccessToSpaceTransaction, target, team, cancellationToken);
        }

        spaceManagerTeamsToRemove.ForEach(team => RevokeTeamSpaceManagersAccess(unrestrictedAccessToSpaceTransaction, target, team));

        // Loads this space's own Space Managers team as a ConfigurableTeam so that its members can
        // be changed.
        var spaceManagerTeam = unrestrictedAccessToSpaceTransaction.LoadRequired<ConfigurableTeam>(Team.SpaceManagersTeamIdFor(spaceId));

        // Members are compared as sets, so order and duplicates don't count. For example, {u1, u2}
        // against a request of {u2, u1, u1} means no update and no audit event.
        if (!spaceManagerTeam.TeamMembers.Select(tm => tm.UserId).ToHashSet().SetEquals(spaceManagersTeamMembers))
        {
            // Users are checked for existence only when the membership actually changes.
            Core.Features.Teams.ChangeMembersQueries.EnsureUsersExist(existenceChecker, spaceManagersTeamMembers, "SpaceManagersTeamMembers", spaceId);
            spaceManagerTeam.ChangeMembers(spaceManagersTeamMembers);

            await eventStore.StoreAsync(
                Event.Build(EventCategory.Modified, spaceId)
                    .Append(typeof(Team).DisplayName())
                    .Append(" ")
                    .AppendReference(spaceManagerTeam.Name, spaceManagerTeam.Id)
                    .Append(" was modified")
                    .ForModel<Team>(spaceManagerTeam), cancellationToken);

            unrestrictedAccessToSpaceTransaction.Update(spaceManagerTeam);
        }
    }

    /// <summary>
    /// The target space is excluded, so its own slug never counts as a clash.
    /// </summary>
    private async Task<bool> SpaceWithSameSlugExists(string targetSpaceId, SpaceSlug slug, CancellationToken cancellationToken)
    {
        return await queryExecutor.Query<Space>().Where(s => s.Id != targetSpaceId && s.Slug == slug).AnyAsync(cancellationToken);
    }

    private void RevokeTeamSpaceManagersAccess(IOctopusQueryExecutor unrestrictedAccessToSpaceTransaction, Space space, Team team)
    {
        // Only two rows are fetched, so Single throws when zero roles or more than one role match,
        // instead of picking one. The filter has no space condition; it relies on the executor
        // being scoped to this space.
        var spaceManagerUserRoleForTeamInSpace = unrestrictedAccessToSpaceTransaction.Query<ScopedUserRole>()
            .Where(scopedUserRole => scopedUserRole.TeamId == team.Id && scopedUserRole.UserRoleId == "userroles-spacemanager")
            .OrderBy(scopedUserRole => scopedUserRole.Id)
            .Take(2)
            .AsEnumerable()
            .Single();

        unrestrictedAccessToSpaceTransaction.Delete(spaceManagerUserRoleForTeamInSpace);
        // Records a Deleted audit event that refers to the removed role's name and id.
        eventStore.Store(
            Event.Build(EventCategory.Deleted, space.Id.ToSpaceId())
                .Append(typeof(ScopedUserRole).DisplayName())
                .Append(" ")
                .AppendReference(spaceManagerUserRoleForTeamInSpace.Name, spaceManagerUserRoleForTeamInSpace.Id)
                .Append(" was deleted")
                .ForModel(spaceManagerUserRoleForTeamInSpace));
    }

    private async Task GiveTeamSpaceManagersAccess(IOctopusQueryExecutor unrestrictedAccessToSpaceTransaction, Space space, Team team, CancellationToken cancellationToken)
    {
        EnsureTeamIsInSpaceOrSystemScoped(space, team);

        var spaceId = space.Id.ToSpaceId();
        // A new id is allocated before the role is built, so the audit event below can refer to
        // it.
        var spaceManagerScopedUserRoleId = await unrestrictedAccessToSpaceTransaction.AllocateIdAsync<ScopedUserRole, string>(cancellationToken);

        var scopedUserRole = new ScopedUserRole(spaceManagerScopedUserRoleId, spaceId, "userroles-spacemanager", team.Id.ToTeamId());
        await unrestrictedAccessToSpaceTransaction.InsertAsync(scopedUserRole, cancellationToken);

        await eventStore.StoreAsync(Event.Build(EventCategory.Created, spaceId)
            .Append(typeof(ScopedUserRole).DisplayName())
            .Append(" ")
            .AppendReference(scopedUserRole.Name, scopedUserRole.Id)
            .Append(" was created")
            .ForModel(scopedUserRole), cancellationToken);
    }

    /// <summary>
    /// A team may take the role only when it is system-scoped (null SpaceId) or belongs to this
    /// space. Any other team throws, with the team id and both space ids attached.
    /// </summary>
    static void EnsureTeamIsInSpaceOrSystemScoped(Space space, Team team)
    {
        if (team.SpaceId == null || team.SpaceId == space.Id.ToSpaceId())
        {
            return;
        }

        throw new DomainException("The given team is not in the required space.")
            .WithData("TeamId", team.Id)
            .WithData("ActualSpaceId", team.SpaceId)
            .WithData("RequiredSpaceId", space.Id);
    }
}
