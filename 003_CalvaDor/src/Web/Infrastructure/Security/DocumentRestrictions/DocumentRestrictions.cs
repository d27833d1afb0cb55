/*
 * Collects, for one document type, the permission scopes and restriction registrations that a
 * subclass declares in its constructor through the protected Add methods. String selectors go to
 * SingleValueScopes and ReferenceCollection selectors to MultiValueScopes, each tagged with a
 * PermissionScopeType, while AddCustomProjectScope records a scope with no property behind it.
 * GetAllScopeRelationships turns everything registered into PermissionScopeRelationship values. A
 * scoped registration keeps a reference back to this object so that the restriction it describes
 * is typed on the concrete subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public abstract class DocumentRestrictions<TDocument> : IDocumentScopes<TDocument>, IDocumentRestrictions
        where TDocument : class, IId
    {
        /// <summary>
        /// Filled by the string overload of AddScopeProperty; GainAccessToProjectsViaTenants
        /// searches it for a Projects entry.
        /// </summary>
        public List<SingleValuePropertyRestrictionScope<TDocument>> SingleValueScopes { get; }
        public List<MultiValuePropertyRestrictionScope<TDocument>> MultiValueScopes { get; }
        /// <summary>
        /// Set only by GainAccessToProjectsViaTenants, which first checks that a Projects property
        /// scope exists; when true, ProjectsViaTenants is added to the relationships.
        /// </summary>
        public bool GainsAccessToProjectsViaTenantsProperty { get; private set; }
        /// <summary>
        /// Scope types with no property selector, so they are reported as relationships but no
        /// property value is read for them.
        /// </summary>
        public List<PermissionScopeType> CustomPermissionScopes { get; }
        public List<IRestrictionRegistration> RestrictionRegistrations { get; }

        protected DocumentRestrictions()
        {
            SingleValueScopes = new List<SingleValuePropertyRestrictionScope<TDocument>>();
            MultiValueScopes = new List<MultiValuePropertyRestrictionScope<TDocument>>();
            CustomPermissionScopes = new List<PermissionScopeType>();
            RestrictionRegistrations = new List<IRestrictionRegistration>();
        }

        /// <summary>
        /// Merges the single-value, multi-value and custom scope types, maps each to a
        /// relationship, adds ProjectsViaTenants when the flag is set and drops duplicates.
        /// Example: a single-value Projects scope, a multi-value Environments scope, a custom
        /// Projects scope and the flag give Projects, Environments and ProjectsViaTenants. With
        /// nothing registered the result is an empty array.
        /// </summary>
        public PermissionScopeRelationship[] GetAllScopeRelationships()
        {
            return SingleValueScopes.Select(p => p.Scope)
                .Concat(MultiValueScopes.Select(p => p.Scope))
                .Concat(CustomPermissionScopes)
                .Select(ConvertToScopeRelationship)
                .Concat(GainsAccessToProjectsViaTenantsProperty ? new[] { PermissionScopeRelationship.ProjectsViaTenants } : new PermissionScopeRelationship[0])
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Only these four scope types are supported; any other value throws, and the exception
        /// surfaces when GetAllScopeRelationships runs rather than when the scope is added.
        /// </summary>
        private static PermissionScopeRelationship ConvertToScopeRelationship(PermissionScopeType scopeType)
        {
            switch (scopeType)
            {
                case PermissionScopeType.Projects:
                    return PermissionScopeRelationship.Projects;
                case PermissionScopeType.ProjectGroups:
                    return PermissionScopeRelationship.ProjectGroups;
                case PermissionScopeType.Tenants:
                    return PermissionScopeRelationship.Tenants;
                case PermissionScopeType.Environments:
                    return PermissionScopeRelationship.Environments;
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeType), scopeType, null);
            }
        }

        /// <summary>
        /// The plural helpers take a ReferenceCollection selector and register a multi-value scope;
        /// the singular ones below take a string selector and register a single-value scope.
        /// </summary>
        protected void AddProjectsScopeProperty(Expression<Func<TDocument, ReferenceCollection>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Projects);
        }

        protected void AddTenantsScopeProperty(Expression<Func<TDocument, ReferenceCollection>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Tenants);
        }

        protected void AddProjectGroupsScopeProperty(Expression<Func<TDocument, ReferenceCollection>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.ProjectGroups);
        }

        protected void AddEnvironmentsScopeProperty(Expression<Func<TDocument, ReferenceCollection>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Environments);
        }

        protected void AddProjectScopeProperty(Expression<Func<TDocument, string>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Projects);
        }

        protected void AddTenantScopeProperty(Expression<Func<TDocument, string>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Tenants);
        }

        protected void AddEnvironmentScopeProperty(Expression<Func<TDocument, string>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.Environments);
        }

        protected void AddProjectGroupScopeProperty(Expression<Func<TDocument, string>> modelProperty)
        {
            AddScopeProperty(modelProperty, PermissionScopeType.ProjectGroups);
        }

        /// <summary>
        /// The registration keeps this instance, so its restriction type is built from the concrete
        /// subclass and initialised with these four permissions.
        /// </summary>
        protected void AddScopedRestriction(Permission viewPermission, Permission updatePermission, Permission createPermission, Permission deletePermission)
        {
            RestrictionRegistrations.Add(new ScopedRestrictionRegistration(viewPermission, updatePermission, createPermission, deletePermission, this));
        }

        private void AddCustomPermissionScope(PermissionScopeType scopeType)
        {
            CustomPermissionScopes.Add(scopeType);
        }

        protected void AddCustomProjectScope()
        {
            AddCustomPermissionScope(PermissionScopeType.Projects);
        }

        /// <summary>
        /// Call order matters: a Projects property scope must be added before this, or it throws. A
        /// custom Projects scope does not count, and two Projects entries in the same list make
        /// SingleOrDefault throw.
        /// </summary>
        protected void GainAccessToProjectsViaTenants()
        {
            PropertyRestrictionScope singleValueProjectScope = SingleValueScopes.SingleOrDefault(s => s.Scope == PermissionScopeType.Projects);
            PropertyRestrictionScope multiValueProjectScope = MultiValueScopes.SingleOrDefault(s => s.Scope == PermissionScopeType.Projects);
            var hasProjectScope = singleValueProjectScope ?? multiValueProjectScope;

            if (hasProjectScope == null)
                throw new InvalidOperationException("This document must first be scoped on projects in order to gain access to projects via tenants (i.e. AddProjectScopeProperty).");

            GainsAccessToProjectsViaTenantsProperty = true;
        }

        protected void Add<TRestriction>(Action<TRestriction> initialise = null)
            where TRestriction : IRestriction<TDocument>
        {
            // A null initialiser becomes a no-op, so the registration never holds a null delegate.
            initialise = initialise ?? (_ => { });
            var restrictionRegistration = new RestrictionRegistration<TRestriction, TDocument>(initialise);
            RestrictionRegistrations.Add(restrictionRegistration);
        }

        private void AddScopeProperty(Expression<Func<TDocument, string>> modelProperty,
            PermissionScopeType scope)
        {
            SingleValueScopes.Add(new SingleValuePropertyRestrictionScope<TDocument>(modelProperty, scope));
        }

        private void AddScopeProperty(Expression<Func<TDocument, ReferenceCollection>> modelProperty,
            PermissionScopeType scope)
        {
            MultiValueScopes.Add(new MultiValuePropertyRestrictionScope<TDocument>(modelProperty, scope));
        }

        private class ScopedRestrictionRegistration : IRestrictionRegistration
        {
            private readonly Permission viewPermission;
            private readonly Permission updatePermission;
            private readonly Permission createPermission;
            private readonly Permission deletePermission;
            private readonly IDocumentScopes<TDocument> scopes;

            public ScopedRestrictionRegistration(Permission viewPermission, Permission updatePermission, Permission createPermission, Permission deletePermission, IDocumentScopes<TDocument> scopes)
            {
                this.viewPermission = viewPermission;
                this.updatePermission = updatePermission;
                this.createPermission = createPermission;
                this.deletePermission = deletePermission;
                this.scopes = scopes;
            }

            /// <summary>
            /// Uses the runtime type of the scopes object, so PackageReferenceRestriction, for
            /// example, yields ScopeRestriction closed over that subclass rather than over the
            /// abstract base.
            /// </summary>
            public Type RestrictionType => typeof(ScopeRestriction<,>).MakeGenericType(typeof(TDocument), scopes.GetType());

            public void Initialize(object restriction)
            {
                // Any object other than an IScopeRestriction is rejected with an ArgumentException
                // that names its actual type.
                if (restriction is IScopeRestriction scope)
                {
                    scope.Initialise(viewPermission, updatePermission, createPermission, deletePermission);
                }
                else
                {
                    throw new ArgumentException(string.Format("Expected a {0} during restriction initialization, but received a {1}", nameof(IScopeRestriction), restriction.GetType()),
                        nameof(restriction));
                }
            }
        }

        public Type Type => typeof(TDocument);
    }
}
