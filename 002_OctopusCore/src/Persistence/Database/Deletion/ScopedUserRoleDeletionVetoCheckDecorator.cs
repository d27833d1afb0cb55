/*
 * Vetoes deleting a scoped user role. It runs the wrapped veto check first, then refuses removal
 * of a Space Manager team's last space-manager role and of either built-in administrators or
 * managers role. Each refusal throws DomainValidationException with one failure.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class ScopedUserRoleDeletionVetoCheckDecorator : IDocumentDeletionVetoCheck<ScopedUserRole, string>
    {
        readonly IDocumentDeletionVetoCheck<ScopedUserRole, string> vetoCheck;
        readonly IQueryExecutorProvider queryExecutorProvider;
        public ScopedUserRoleDeletionVetoCheckDecorator(IDocumentDeletionVetoCheck<ScopedUserRole, string> vetoCheck, IQueryExecutorProvider queryExecutorProvider)
        {
            this.vetoCheck = vetoCheck;
            this.queryExecutorProvider = queryExecutorProvider;
        }
        public async ValueTask EnsureCanBeDeleted(ScopedUserRole model, CancellationToken cancellationToken)
        {
            // The inner check runs first, so its exception wins over the checks below.
            await vetoCheck.EnsureCanBeDeleted(model, cancellationToken);
            await ValidateLastSpaceManagerUserRoleOnSpaceManagerTeam(model, cancellationToken);
            // Built-in roles are recognised by their fixed ids alone, and only after the team
            // query has already run.
            if (string.Equals(ScopedUserRole.OctopusAdministratorsSystem, model.Id))
            {
                var validationFailure = new ValidationFailure(string.Empty, "The built-in Octopus Administrators Scoped User Role cannot be modified.");
                throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
            }
            if (string.Equals(ScopedUserRole.OctopusManagersSystem, model.Id))
            {
                var validationFailure = new ValidationFailure(string.Empty, "The built-in Octopus Managers Scoped User Role cannot be modified.");
                throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
            }
        }

        async Task ValidateLastSpaceManagerUserRoleOnSpaceManagerTeam(ScopedUserRole model, CancellationToken cancellationToken)
        {
            // Roles on other teams return here without querying.
            if (!model.TeamId.StartsWith(Team.SpaceManagersTeamIdPrefix))
                return;  // Only teams of type Team.SpaceManagersTeamIdPrefix have this constraint
            var queryExecutor = await queryExecutorProvider.GetAsync(cancellationToken);
            // The query runs with all permissions inside the role's space, so it counts every
            // space-manager role on the team regardless of the caller's rights.
            var scopedUserRoles = await queryExecutor
                .AsUserWithAllPermissions()
                .ForSpace(model.SpaceId)
                .Query<ScopedUserRole>()
                .Where(sur => sur.TeamId == model.TeamId && sur.UserRoleId == "userroles-spacemanager")
                .ToListAsync(cancellationToken);

            // Deletion is blocked only when exactly one matching role exists and it is this one.
            // Two matches give a count of 2 and pass, and zero matches also pass.
            if (scopedUserRoles.Count == 1 && scopedUserRoles.Single().Id == model.Id)
            {
                var validationFailure = new ValidationFailure(string.Empty, "The Space Manager Team must have a Space Manager User Role");
                throw new DomainValidationException(new ValidationResult(new[] { validationFailure }));
            }
        }
    }
}
