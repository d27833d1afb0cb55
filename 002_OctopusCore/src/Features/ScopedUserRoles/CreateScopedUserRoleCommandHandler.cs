/*
 * Creates a scoped user role by validating the command, mapping it to a new ScopedUserRole,
 * storing it, publishing a creation event and returning it as a resource. Handle runs its three
 * checks before anything is written, so a command that fails a check leaves the store and event
 * broker untouched. The current space id is read once when the handler is built. The permission
 * check, the existence check and the new record all share it, and a null value stands for the
 * system level.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScopedUserRoles.Mapping;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.ScopedUserRoles;

public class CreateScopedUserRoleCommandHandler : IHandleCommand<CreateScopedUserRoleCommand, CreateScopedUserRoleResponse>
{
    readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleStore;
    readonly IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore;
    readonly IDomainEventBroker domainEventBroker;
    /// <summary>
    /// Null outside any space; the permission check treats null as the system level.
    /// </summary>
    readonly SpaceId currentSpaceId;
    readonly IdExistenceChecker existenceChecker;

    public CreateScopedUserRoleCommandHandler(IDocumentStore<ScopedUserRole, string> scopedUserRoleStore,
        IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore, IDomainEventBroker domainEventBroker, Lazy<ISpacePartition> spacePartition, IdExistenceChecker existenceChecker)
    {
        this.scopedUserRoleStore = scopedUserRoleStore;
        this.userRoleDocumentStore = userRoleDocumentStore;
        this.domainEventBroker = domainEventBroker;
        this.existenceChecker = existenceChecker;
        // Resolves the lazy space partition at construction, so the space is fixed for the
        // handler's lifetime.
        currentSpaceId = spacePartition.Value.GetSpaceIdOrNull();
    }

    public async Task<CreateScopedUserRoleResponse> Handle(CreateScopedUserRoleCommand command, CancellationToken cancellationToken)
    {
        // This check needs no store reads, so it runs before the permission and existence lookups.
        AssertNotScopingSpaceManagerRole(command);
        await AssertValidPermissions(command, cancellationToken);
        await AssertReferencedDocumentsExist(command, cancellationToken);

        var scopedUserRole = await MapCommandToModel(command, cancellationToken);

        // Both the stored record and the published event carry the id allocated during mapping;
        // the event is sent only after Add completes.
        await scopedUserRoleStore.Add(scopedUserRole, cancellationToken);

        await domainEventBroker.Publish(new ScopedUserRoleCreatedDomainEvent(scopedUserRole), cancellationToken);

        return new CreateScopedUserRoleResponse(scopedUserRole.ToScopedUserRoleResource());
    }

    private async Task AssertReferencedDocumentsExist(CreateScopedUserRoleCommand createScopedUserRoleCommand, CancellationToken ct)
    {
        // Gathers every id the command references, so all missing ones are reported together in
        // one exception, joined by semicolons.
        var referencedIds = ReferencedDocumentsConvention.GetAllReferencedIds(createScopedUserRoleCommand);

        var missingIdErrors = await existenceChecker.GetMissingIdErrorsAsync(currentSpaceId, referencedIds, ct);

        if (missingIdErrors.Any())
        {
            throw new DomainException("One or more referenced resources do not exist: " + string.Join(';', missingIdErrors));
        }
    }

    private static void AssertNotScopingSpaceManagerRole(CreateScopedUserRoleCommand command)
    {
        // Rejects only when both parts hold: the role id matches regardless of case, so
        // "UserRoles-SpaceManager" is also caught, while an unscoped space manager role passes.
        if (command.HasScopeRestrictions() && command.UserRoleId.Equals("userroles-spacemanager", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("You cannot use scopes to restrict the Space Manager role");
        }
    }

    private async Task AssertValidPermissions(CreateScopedUserRoleCommand createScopedUserRoleCommand, CancellationToken ct)
    {
        // Reads the role from the system partition regardless of the current space.
        var userRole = await userRoleDocumentStore.Get(createScopedUserRoleCommand.UserRoleId, QueryOptions.ForSystemSpacePartition(), ct);
        
        // A role may grant no space permissions at the system level but must grant at least one
        // inside a space; for example, a role with only system permissions passes when
        // currentSpaceId is null and is rejected in a space.
        if(currentSpaceId == null && userRole.GrantedSpacePermissions.Any())
        {
            throw new DomainException("You cannot use a role with Space level permissions at the System level. Space level permissions: " + string.Join(',', userRole.GetSpacePermissions()));
        }
        
        if(currentSpaceId != null && userRole.GrantedSpacePermissions.None())
        {
            throw new DomainException("You cannot use a role without any Space level permissions at the Space level. Permissions: " + string.Join(',', userRole.GetSystemPermissions()));
        }
    }

    private async Task<ScopedUserRole> MapCommandToModel(CreateScopedUserRoleCommand source, CancellationToken cancellationToken)
    {
        // Allocates the id from the store before construction. Project group ids are unwrapped
        // through Value and converted, while the other id lists are passed as given.
        var scopedUserRole = new ScopedUserRole(await scopedUserRoleStore.AllocateId(cancellationToken), 
            currentSpaceId, 
            source.UserRoleId,  
            source.TeamId.ToTeamId(), 
            source.ProjectIds, 
            source.ProjectGroupIds.Select(projectGroupId => projectGroupId.Value.ToProjectGroupId()), 
            source.EnvironmentIds, 
            source.TenantIds);
        return scopedUserRole;
    }
}
