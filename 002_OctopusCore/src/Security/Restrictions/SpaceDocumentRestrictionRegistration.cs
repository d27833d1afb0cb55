/*
 * Registers a restriction type exactly as declared, and derives its scoped permissions from
 * attributes on that type rather than from conventions. The type must carry exactly one of three
 * forms: PermissionSurfaceAreaCheck alone, NoApplicableSpacePermissions alone, or one or more
 * ApplicableSpacePermissions. A mixture or a missing attribute throws InvalidOperationException.
 * The first two forms report no permissions. Otherwise each ApplicableSpacePermissions attribute
 * expands into one ScopedPermission per permission, all sharing the scopes decoded from that
 * attribute's flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Autofac.Builder;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// Configures a restriction for a space scoped document. This requires the restriction to use the generic type
    /// <see cref="ISpacePartitionPrincipal"/>. The restriction is registered in the container, and also used to determine
    /// the <see cref="ScopedPermission"/>s required to access the document.
    /// </summary>
    public class SpaceDocumentRestrictionRegistration<TRestriction, TModel, TKey> : ISpaceRegistration, IRestrictionRegistration
        where TRestriction : IRestriction<TModel, ISpacePartitionPrincipal>
        where TModel : class, IId<TKey>, IMayHaveSpace
    {
        Type RestrictionType => typeof(TRestriction);
        
        /// <summary>
        /// There are no parameters and no activation hook here, so the container builds
        /// TRestriction purely from its own constructor dependencies.
        /// </summary>
        public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder)
            => builder.RegisterType(RestrictionType);

        public IEnumerable<ScopedPermission> GetApplicableScopedPermissions()
        {
            // Validation runs on every call before the attributes are read, so a misconfigured
            // type throws here rather than quietly returning an empty list.
            ValidatePermissionAttributes();
            
            // Either attribute means the restriction has no space permissions. Validation has
            // already ruled out ApplicableSpacePermissions appearing alongside them.
            if (RestrictionType.GetCustomAttribute<PermissionSurfaceAreaCheckAttribute>() != null || RestrictionType.GetCustomAttribute<NoApplicableSpacePermissionsAttribute>() != null)
            {
                return new List<ScopedPermission>();
            }

            // Several ApplicableSpacePermissions attributes are allowed. The results are
            // concatenated lazily, and each attribute's permissions carry only that attribute's
            // scopes.
            return RestrictionType.GetCustomAttributes<ApplicableSpacePermissionsAttribute>().SelectMany(GetScopedPermissions);
        }

        void ValidatePermissionAttributes()
        {
            var surfaceAreaCheck = RestrictionType.GetCustomAttribute<PermissionSurfaceAreaCheckAttribute>();
            var noApplicablePermissions = RestrictionType.GetCustomAttribute<NoApplicableSpacePermissionsAttribute>();
            var canScopeToPermissions = RestrictionType.GetCustomAttributes<ApplicableSpacePermissionsAttribute>().ToList();

            // A surface-area check must stand alone. Pairing it with either of the other
            // attributes is rejected.
            if (surfaceAreaCheck != null)
            {
                if (canScopeToPermissions.Any() || noApplicablePermissions != null)
                    throw new InvalidOperationException("You can't declare any other permissions/scoping when [PermissionSurfaceAreaCheck] is present");
            }

            // Declaring permissions and declaring that there are none at the same time is
            // contradictory, so it is rejected.
            if (canScopeToPermissions.Any() && noApplicablePermissions != null)
                throw new InvalidOperationException("You can't declare both [ApplicableSpacePermissions] and [NoApplicableSpacePermissions]");
            
            // At least one form must be present. A restriction type with no attribute at all fails
            // here, with the type name in the message.
            if ((surfaceAreaCheck == null && noApplicablePermissions == null) && canScopeToPermissions.None())
                throw new InvalidOperationException($"Missing '{nameof(ApplicableSpacePermissionsAttribute)}'/'{nameof(NoApplicableSpacePermissionsAttribute)}'/'{nameof(PermissionSurfaceAreaCheckAttribute)}' attribute for '{RestrictionType.Name}'");
        }

        static IEnumerable<ScopedPermission> GetScopedPermissions(ApplicableSpacePermissionsAttribute applicableSpacePermissions)
        {
            // The scopes are materialised once, so every ScopedPermission from this attribute
            // shares one array and the flag iterator is not re-run.
            var scopes = ExtractScopes(applicableSpacePermissions.ScopedTo).ToArray();
            return applicableSpacePermissions.Permissions.Select(p => new ScopedPermission(p, scopes));
        }

        /// <summary>
        /// Flags are tested in a fixed order, and each one set yields its relationship. For
        /// example, Tenants|Projects yields Projects then Tenants. None yields nothing.
        /// </summary>
        static IEnumerable<PermissionScopeRelationship> ExtractScopes(PermissionScoping scoping)
        {
            if (scoping == PermissionScoping.None)
                yield break;
            
            if (scoping.HasFlag(PermissionScoping.Projects))
                yield return PermissionScopeRelationship.Projects;

            if (scoping.HasFlag(PermissionScoping.ProjectGroups))
                yield return PermissionScopeRelationship.ProjectGroups;
                    
            if (scoping.HasFlag(PermissionScoping.Tenants))
                yield return PermissionScopeRelationship.Tenants;

            if (scoping.HasFlag(PermissionScoping.Environments))
                yield return PermissionScopeRelationship.Environments;
                    
            if (scoping.HasFlag(PermissionScoping.ProjectsViaTenants))
                yield return PermissionScopeRelationship.ProjectsViaTenants;
        }
    }
}
