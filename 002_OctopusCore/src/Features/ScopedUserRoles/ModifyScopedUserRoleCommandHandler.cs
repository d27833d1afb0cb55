/*
 * Handles a modify command for a scoped user role. It loads the stored role, runs a series of
 * checks, copies the command onto the model, saves it, publishes a domain event and returns the
 * role as a resource. The in-memory checks reject the two built-in system roles and any scoped
 * Space Manager role. The store-backed checks match the user role's permissions to the current
 * space, keep a Space Manager role on a Space Managers team and confirm that referenced ids exist.
 * A failed check throws a DomainException before anything is saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ScopedUserRoles.MessageContracts;
using Octopus.Core.Features.ScopedUserRoles.Mapping;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.Features.ScopedUserRoles
{
    public class ModifyScopedUserRoleCommandHandler :
        IHandleCommand<ModifyScopedUserRoleCommand, ModifyScopedUserRoleResponse>
    {
        readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleStore;
        readonly IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore;
        readonly IDomainEventBroker domainEventBroker;
        /// <summary>
        /// Read once in the constructor from the lazy partition; null means the handler works at
        /// the system level, not in a space.
        /// </summary>
        readonly SpaceId? currentSpaceId;
        readonly IdExistenceChecker existenceChecker;

        public ModifyScopedUserRoleCommandHandler(IDocumentStore<ScopedUserRole, string> scopedUserRoleStore,
            IReadOnlyDocumentStore<UserRole, string> userRoleDocumentStore,
            IDomainEventBroker domainEventBroker,
            Lazy<ISpacePartition> spacePartition,
            IdExistenceChecker existenceChecker)
        {
            this.scopedUserRoleStore = scopedUserRoleStore;
            this.userRoleDocumentStore = userRoleDocumentStore;
            this.domainEventBroker = domainEventBroker;
            this.existenceChecker = existenceChecker;
            currentSpaceId = spacePartition.Value.GetSpaceIdOrNull();
        }

        public async Task<ModifyScopedUserRoleResponse> Handle(ModifyScopedUserRoleCommand command,
            CancellationToken cancellationToken)
        {
            var scopedUserRole = await scopedUserRoleStore.GetAsync(command.Id, cancellationToken);

            // All checks run before MapCommandToModel, so a rejected command leaves the loaded
            // role unchanged, and nothing is saved or published.
            AssertNotModifyingManagersScopedUserRole(command);
            AssertNotModifyingAdministratorsScopedUserRole(command);
            AssertNotScopingSpaceManagerRole(command);

            await AssertValidPermissions(command, cancellationToken);
            await AssertNotModifyingLastSpaceManagerRoleOnSpaceManagerTeam(command, cancellationToken);
            await AssertReferencedDocumentsExist(command, cancellationToken);

            MapCommandToModel(command, scopedUserRole);
            await scopedUserRoleStore.Update(scopedUserRole, cancellationToken);

            await domainEventBroker.Publish(new ScopedUserRoleModifiedDomainEvent(scopedUserRole), cancellationToken);
            return new ModifyScopedUserRoleResponse(scopedUserRole.ToScopedUserRoleResource());
        }

        async Task AssertReferencedDocumentsExist(ModifyScopedUserRoleCommand command, CancellationToken cancellationToken)
        {
            // Gathers the ids the command references, dropping its own Id so the role being
            // modified is not treated as a reference, then checks the rest in the current space.
            var ids = ReferencedDocumentsConvention.GetAllReferencedIds(command).Where(id => !id.PropertyName.Equals(nameof(command.Id))).ToArray();
            var errors = await existenceChecker.GetMissingIdErrorsAsync(currentSpaceId, ids, cancellationToken);
            // All missing ids go into one exception, joined with semicolons.
            if (errors.Any())
                throw new DomainException("One or more referenced resources do not exist: " + string.Join(';', errors));
        }

        async Task AssertNotModifyingLastSpaceManagerRoleOnSpaceManagerTeam(ModifyScopedUserRoleCommand command,
            CancellationToken cancellationToken)
        {
            // The count is needed only when a Space Managers team's role moves off the Space
            // Manager user role; keeping userroles-spacemanager cannot remove the last one.
            if (!command.TeamId.StartsWith(Team.SpaceManagersTeamIdPrefix) ||
                command.UserRoleId.Equals("userroles-spacemanager"))
                return;

            // Counts the team's other Space Manager roles, leaving out this one because it is
            // changing. For example, if this is the team's only such role the count is 0 and the
            // change is refused; with one more the count is 1 and the change proceeds.
            var spaceManagerRoles = await scopedUserRoleStore
                .AsUserWithAllPermissions()
                .ForSpace(currentSpaceId)
                .Query()
                .Where(sur => sur.TeamId == command.TeamId &&
                              sur.UserRoleId == "userroles-spacemanager" &&
                              sur.Id != command.Id)
                .CountAsync(cancellationToken);

            if (spaceManagerRoles == 0)
                throw new DomainException(
                    "The Space Manager Team must have a Space Manager User Role");
        }

        async Task AssertValidPermissions(ModifyScopedUserRoleCommand command,
            CancellationToken cancellationToken)
        {
            // User roles are read through the system space partition, whatever the current space
            // is.
            var userRole = await userRoleDocumentStore.Get(command.UserRoleId, QueryOptions.ForSystemSpacePartition(),
                cancellationToken);

            // At the system level a role may grant no space permissions, and within a space it
            // must grant at least one.
            if (currentSpaceId == null && userRole.GrantedSpacePermissions.Any())
                throw new DomainException(
                    $"You cannot use a role with Space level permissions at the System level. Space level permissions: {string.Join(',', userRole.GetSpacePermissions())}");

            if (currentSpaceId != null && userRole.GrantedSpacePermissions.None())
                throw new DomainException(
                    $"You cannot use a role without any Space level permissions at the Space level. Permissions: {string.Join(',', userRole.GetSystemPermissions())}");
        }

        void AssertNotScopingSpaceManagerRole(ModifyScopedUserRoleCommand command)
        {
            // A Space Manager role may not be scoped; its id is matched here ignoring case.
            if (command.HasScopeRestrictions() && command.UserRoleId.Equals("userroles-spacemanager", StringComparison.OrdinalIgnoreCase))
                throw new DomainException($"You cannot use scopes to restrict the Space Manager role");
        }

        void AssertNotModifyingAdministratorsScopedUserRole(ModifyScopedUserRoleCommand command)
        {
            // Compares the raw command Id with the built-in role id, so the built-in roles are
            // refused before any permission or existence check.
            if (command.Id.Equals(ScopedUserRole.OctopusAdministratorsSystem))
                throw new DomainException($"The built-in Octopus Administrators Scoped User Role cannot be modified.");
        }

        void AssertNotModifyingManagersScopedUserRole(ModifyScopedUserRoleCommand command)
        {
            if (command.Id.Equals(ScopedUserRole.OctopusManagersSystem))
                throw new DomainException($"The built-in Octopus Managers Scoped User Role cannot be modified.");
        }

        /// <summary>
        /// Overwrites the user role, the team and all four scopes. Only the project group ids are
        /// converted, through each reference's Value; the other collections are passed as given.
        /// </summary>
        void MapCommandToModel(ModifyScopedUserRoleCommand source, ScopedUserRole target)
        {
            target.ChangeUserRole(source.UserRoleId);
            target.ChangeTeam(source.TeamId.ToTeamId());
            target.ChangeProjectsInScope(source.ProjectIds);
            target.ChangeDeploymentEnvironmentsInScope(source.EnvironmentIds);
            target.ChangeTenantsInScope(source.TenantIds);
            target.ChangeProjectGroupsInScope(source.ProjectGroupIds.Select(p => p.Value.ToProjectGroupId()));
        }
    }
}
