/*
 * Applies an edit to an existing user role. Handle first validates the command: built-in roles are
 * refused, each permission must suit the list it is in, and the role's existing space or system
 * assignments must agree with whether it grants space permissions. Any failed check throws
 * DomainException before the role is loaded or written. The handler then adds matching view
 * permissions to both lists and loads the stored role. It overwrites the name, description and
 * both permission lists, saves the role, publishes a modified event and returns the role as a
 * resource.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserRoles.Mapping;
using Octopus.Core.Features.UserRoles.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.UserRoles;

public class ModifyUserRoleCommandHandler : IHandleCommand<ModifyUserRoleCommand, ModifyUserRoleResponse>
{
    readonly IDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore;
    readonly IDocumentStore<ScopedUserRole, string> scopedUserRoles;
    readonly ICreateUserRoleResourceFromUserRole userRoleResourceCreator;
    readonly IDomainEventBroker domainEventBroker;

    public ModifyUserRoleCommandHandler(
        IDocumentStore<Model.Users.UserRole, string> userRoleDocumentStore,
        IDocumentStore<ScopedUserRole, string> scopedUserRoles,
        ICreateUserRoleResourceFromUserRole userRoleResourceCreator,
        IDomainEventBroker domainEventBroker)
    {
        this.userRoleDocumentStore = userRoleDocumentStore;
        this.scopedUserRoles = scopedUserRoles;
        this.userRoleResourceCreator = userRoleResourceCreator;
        this.domainEventBroker = domainEventBroker;
    }

    public async Task<ModifyUserRoleResponse> Handle(ModifyUserRoleCommand command, CancellationToken cancellationToken)
    {
        // Validation sees the permission lists exactly as the caller sent them, before any view
        // permissions are added.
        await ThrowIfCommandFailValidation(command, cancellationToken);

        // This step replaces the command's lists in place, which is why MapToExisting later stores
        // the widened lists rather than the originals.
        EnsureMatchingViewPermissionsArePresent(command);

        var userRole = await userRoleDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        MapToExisting(command, userRole);
        await userRoleDocumentStore.Update(userRole, cancellationToken);

        // The event is published only after Update has completed, and it carries the updated role.
        await domainEventBroker.Publish(new UserRoleModifiedDomainEvent(userRole), cancellationToken);

        return new ModifyUserRoleResponse(userRoleResourceCreator.Create(userRole));
    }

    /// <summary>
    /// The checks run in this order and stop at the first throw. The store queries in the last
    /// check run only if both in-memory checks pass.
    /// </summary>
    async Task ThrowIfCommandFailValidation(ModifyUserRoleCommand command, CancellationToken cancellationToken)
    {
        ThrowIfModifyingBuiltInRole(command);
        PermissionsMustBeAppliedAtCorrectScope(command);
        await ThrowIfViolatingScopedUserRolesPermission(command, cancellationToken);
    }

    /// <summary>
    /// Each of the three fixed role ids is compared with the command id, ignoring case. For
    /// example, "UserRoles-SystemManager" is refused, and the message names the role as "System
    /// Manager".
    /// </summary>
    static void ThrowIfModifyingBuiltInRole(ModifyUserRoleCommand command)
    {
        new[]
            {
                (RoleId: "userroles-systemadministrator", Name: "System Administrator"),
                (RoleId: "userroles-systemmanager", Name: "System Manager"),
                (RoleId: "userroles-spacemanager", Name: "Space Manager")
            }
            .Do(role =>
            {
                if (role.RoleId.Equals(command.Id.Value, StringComparison.OrdinalIgnoreCase))
                    throw new DomainException($"The built-in {role.Name} role cannot be edited.");
            })
            .Done();
    }

    static void PermissionsMustBeAppliedAtCorrectScope(ModifyUserRoleCommand command)
    {
        // The space list is checked first. Every permission that applies only at system level is
        // collected, and all of them are listed in one message, separated by commas.
        var invalidSpacePermissions = command.GrantedSpacePermissions.Where(p => p.AppliesAtSystemLevelOnly()).ToList();
        if (invalidSpacePermissions.Any())
            throw new DomainException(
                $"The following are not valid Space permissions: {string.Join(", ", invalidSpacePermissions)}.");

        // In the system list, any permission that cannot apply at system level is rejected the
        // same way.
        var invalidSystemPermissions = command.GrantedSystemPermissions.Where(p => !p.CanApplyAtSystemLevel()).ToList();
        if (invalidSystemPermissions.Any())
        {
            throw new DomainException(
                $"The following are not valid System permissions: {string.Join(", ", invalidSystemPermissions)}.");
        }
    }

    /// <summary>
    /// Both queries run with all permissions and across every space partition, so assignments in
    /// any space are counted. A role that has both space-level and system-level assignments always
    /// fails: an empty space list trips the first rule, and a non-empty one trips the second.
    /// </summary>
    async Task ThrowIfViolatingScopedUserRolesPermission(ModifyUserRoleCommand command, CancellationToken cancellationToken)
    {
        // Because of the short-circuit, the first query runs only when no space permissions are
        // granted. It looks for any assignment of this role that has a space id.
        if (command.GrantedSpacePermissions.None() && await scopedUserRoles
                .AsUserWithAllPermissions()
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                .Query()
                .Where(sur => sur.UserRoleId == command.Id.Value && sur.SpaceId != null)
                .AnyAsync(cancellationToken))
        {
            throw new DomainException("This role is associated at the Space level and must contain at least one Space level permission");
        }

        // The second query runs only when space permissions are granted. It looks for any
        // assignment of this role with no space id, meaning a system-level assignment.
        if (command.GrantedSpacePermissions.Any() && await scopedUserRoles
                .AsUserWithAllPermissions()
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                .Query()
                .Where(sur => sur.UserRoleId == command.Id.Value && sur.SpaceId == null)
                .AnyAsync(cancellationToken))
        {
            throw new DomainException("This role is associated at the System level and cannot contain Space level permissions");
        }
    }

    static void EnsureMatchingViewPermissionsArePresent(ModifyUserRoleCommand command)
    {
        command.GrantedSpacePermissions = command.GrantedSpacePermissions.WithRequiredViewPermissions();
        command.GrantedSystemPermissions = command.GrantedSystemPermissions.WithRequiredViewPermissions();
    }

    static void MapToExisting(ModifyUserRoleCommand command, Model.Users.UserRole userRole)
    {
        // A null name is stored as an empty string, while a null description is passed through
        // unchanged.
        userRole.ChangeName(command.Name ?? string.Empty);
        userRole.ChangeDescription(command.Description);
        userRole.ChangeSpacePermissions(command.GrantedSpacePermissions);
        userRole.ChangeSystemPermissions(command.GrantedSystemPermissions);
    }
}
