/*
 * Guards UserRole documents. Built-in roles whose CanBeDeleted flag is false cannot be deleted.
 * Three top-level built-in roles, matched by ID, cannot be updated. A role that grants
 * AdministerSystem can be created or updated only by someone who holds that permission at system
 * level. A scoped check then requires UserRoleView for the first slot and UserRoleEdit for the
 * other three.
 */
using System;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class UserRoleRestriction : DocumentRestrictions<UserRole>
    {
        public UserRoleRestriction()
        {
            Add<CannotEditTopLevelBuiltInRoles>();
            Add<UserRoleMustNotBeElevatedRestriction>();
            Add<CannotDeleteBuiltInUserRoles>();

            AddScopedRestriction(Permission.UserRoleView, Permission.UserRoleEdit, Permission.UserRoleEdit, Permission.UserRoleEdit);
        }
    }

    public class CannotDeleteBuiltInUserRoles : Restriction<UserRole>
    {
        public override RestrictionResult CanDelete(UserRole model, ISinglePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Deletion depends only on the role's own CanBeDeleted flag, not on its ID or on who
            // is asking.
            if (!model.CanBeDeleted)
            {
                return RestrictionResult.Veto("The built-in roles cannot be deleted.");
            }

            return RestrictionResult.Allow();
        }
    }

    public class CannotEditTopLevelBuiltInRoles : Restriction<UserRole>
    {
        public override RestrictionResult CanUpdate(UserRole model, ISinglePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // IDs are compared ignoring case, so a differently cased ID is still vetoed. Every
            // other role passes this check.
            if ("userroles-systemadministrator".Equals(model.Id, StringComparison.OrdinalIgnoreCase))
                return RestrictionResult.Veto("The built-in System Administrator role cannot be edited.");

            if ("userroles-systemmanager".Equals(model.Id, StringComparison.OrdinalIgnoreCase))
                return RestrictionResult.Veto("The built-in System Manager role cannot be edited.");

            if ("userroles-spacemanager".Equals(model.Id, StringComparison.OrdinalIgnoreCase))
                return RestrictionResult.Veto("The built-in Space Manager role cannot be edited.");

            return RestrictionResult.Allow();
        }
    }

    public class UserRoleMustNotBeElevatedRestriction : Restriction<UserRole>
    {
        public override RestrictionResult CanCreate(UserRole model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(principal, model);
        }

        public override RestrictionResult CanUpdate(UserRole model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ValidateChanges(principal, model);
        }

        RestrictionResult ValidateChanges(ISinglePartitionPrincipal principal, UserRole model)
        {
            // A role that does not grant AdministerSystem passes at once. Other changes the role
            // makes are not checked here.
            if (!model.GrantedSystemPermissions.Contains(Permission.AdministerSystem))
                return RestrictionResult.Allow();

            // The check uses the root principal narrowed to the system partition, not the
            // single-partition principal passed in.
            return principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance)
                .HasPermission(Permission.AdministerSystem)
                ? RestrictionResult.Allow()
                : RestrictionResult.Veto("You cannot create or edit a role that grants the AdministerSystem permission unless you hold that permission yourself.");
        }
    }
}
