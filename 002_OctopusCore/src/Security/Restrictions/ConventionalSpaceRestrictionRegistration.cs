/*
 * Registers, in an Autofac container, a conventional restriction for a space-scoped document type,
 * and reports which scoped permissions that restriction covers. The constructor first checks that
 * every permission in the conventions can apply at space level. Register builds a closed
 * SpacePartitionConventionalRestriction for the document and key types, and hooks activation so
 * each instance receives the same conventions and scopes. GetApplicableScopedPermissions pairs
 * each concrete permission with one shared set of scope relationships, derived from the scopes
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Security.Restrictions
{
    internal class ConventionalSpaceRestrictionRegistration<TDocument, TKey> : ISpaceRegistration, IRestrictionRegistration
        where TDocument : class, IId<TKey>, IMayHaveSpace
    {
        readonly Conventions conventions;
        readonly IDocumentScopesConfiguration<TDocument> scopes;

        public ConventionalSpaceRestrictionRegistration(Conventions conventions, IDocumentScopesConfiguration<TDocument> scopes)
        {
            // This check runs before the fields are assigned, so conventions that contain any
            // permission not applicable at space level make the registration impossible to
            // construct.
            conventions.AllConcretePermissions().ForEach(ValidatePermissionIsSpaceScopeable);
            this.conventions = conventions;
            this.scopes = scopes;
        }

        /// <summary>
        /// The generic type is closed at runtime. For example, TDocument=X and TKey=string give
        /// SpacePartitionConventionalRestriction&lt;X,string&gt;.
        /// </summary>
        Type RestrictionType => typeof(SpacePartitionConventionalRestriction<,>).MakeGenericType(typeof(TDocument), typeof(TKey));
        
        /// <summary>
        /// OnActivating calls Initialize on each instance the container creates, before the
        /// instance is used. Without this hook, the restriction's conventions and scopes stay unset
        /// and every check that reads them fails.
        /// </summary>
        public IRegistrationBuilder<object, IConcreteActivatorData, SingleRegistrationStyle> Register(ContainerBuilder builder) =>
            builder.RegisterType(RestrictionType)
                .WithParameters(new Parameter[]{new TypedParameter(typeof(IDocumentScopesConfiguration<TDocument>), scopes)})
                .OnActivating(handler => Initialize(handler.Instance));

        public IEnumerable<ScopedPermission> GetApplicableScopedPermissions()
        {
            // The relationships are computed once, and the same array is shared by every
            // ScopedPermission returned.
            var permissionScopeRelationships = GetAllScopeRelationships(); 
            return conventions.AllConcretePermissions().Select(p => new ScopedPermission(p, permissionScopeRelationships));
        }

        static void ValidatePermissionIsSpaceScopeable(Permission permission)
        {
            // The permission is formatted with "G", so the enum name appears in the exception
            // message.
            if (!permission.CanApplyAtSpaceLevel())
                throw new Exception($"Attempted to configure a restriction for a space scoped document {typeof(TDocument).FullName} to use the non-space permission {permission:G}");
        }

        void Initialize(object restriction)
        {
            // The activated instance must implement IConventionalSpaceCustomRestriction for this
            // document type; any other type raises ArgumentException naming the type it received.
            if (restriction is IConventionalSpaceCustomRestriction<TDocument> conventionalRestriction)
                conventionalRestriction.ConfigurePermissions(conventions, scopes);
            else
                throw new ArgumentException($"Expected a {nameof(IConventionalSpaceCustomRestriction<TDocument>)} during restriction initialization, but received a {restriction.GetType()}", nameof(restriction));
        }

        /// <summary>
        /// Single-value scope types come first, then multi-value ones, each mapped to a
        /// relationship. ProjectsViaTenants is appended only when the tenants-property flag is set.
        /// Distinct collapses repeats, so single Projects, multi Projects and multi Tenants yield
        /// [Projects, Tenants].
        /// </summary>
        PermissionScopeRelationship[] GetAllScopeRelationships()
        {
            return
                scopes.SingleValueScopes.Select(p => p.Scope).Concat(
                    scopes.MultiValueScopes.Select(p => p.Scope))
                .Select(ConvertToScopeRelationship)
                .Concat(scopes.GainsAccessToProjectsViaTenantsProperty ? 
                [
                    PermissionScopeRelationship.ProjectsViaTenants
                ]
                    : Array.Empty<PermissionScopeRelationship>())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Only Projects, ProjectGroups, Tenants and Environments map to a relationship. Any other
        /// scope type throws ArgumentOutOfRangeException, which aborts
        /// GetApplicableScopedPermissions.
        /// </summary>
        static PermissionScopeRelationship ConvertToScopeRelationship(PermissionScopeType scopeType)
        {
            return scopeType switch
            {
                PermissionScopeType.Projects => PermissionScopeRelationship.Projects,
                PermissionScopeType.ProjectGroups => PermissionScopeRelationship.ProjectGroups,
                PermissionScopeType.Tenants => PermissionScopeRelationship.Tenants,
                PermissionScopeType.Environments => PermissionScopeRelationship.Environments,
                _ => throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType, null)
            };
        }
    }
}
