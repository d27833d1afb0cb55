/*
 * Records which properties of a document type carry single or multi-valued permission scope ids,
 * and whether the document grants access to projects through tenants. A definition starts from
 * Initialize, adds scope properties, and may then call GainAccessToProjectsViaTenants, which needs
 * a Projects scope to exist already. Callers read the registrations through the read-only list
 * properties.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;

namespace Octopus.Core.Security.Restrictions
{
    public class Scopes<TDocument, TKey> : IDocumentScopesConfiguration<TDocument>, IDocumentScopes<TDocument>
        where TDocument : class, IId<TKey>, IMayHaveSpace
    {
        /// <summary>
        /// Kept in the order they are added, with no duplicate check; two Projects entries in one
        /// list make GainAccessToProjectsViaTenants throw from SingleOrDefault.
        /// </summary>
        readonly List<SingleValuePropertyRestrictionScopeBase<TDocument>> singleValueScopes;
        readonly List<MultiValuePropertyRestrictionScopeBase<TDocument>> multiValueScopes;

        /// <summary>
        /// Private, so instances come only from Initialize; both lists start empty and the tenant
        /// flag starts false.
        /// </summary>
        Scopes()
        {
            singleValueScopes = new List<SingleValuePropertyRestrictionScopeBase<TDocument>>();
            multiValueScopes = new List<MultiValuePropertyRestrictionScopeBase<TDocument>>();
            GainsAccessToProjectsViaTenantsProperty = false;
        }

        public IReadOnlyList<SingleValuePropertyRestrictionScopeBase<TDocument>> SingleValueScopes => singleValueScopes;
        public IReadOnlyList<MultiValuePropertyRestrictionScopeBase<TDocument>> MultiValueScopes => multiValueScopes;

        /// <summary>
        /// This is a special flag that allows documents that are visible if the user can access the relevant
        /// project(s) via the tenants property, otherwise the user won't be able to view the document.
        /// This is so that we can view built runbooks (or any future project documents) connected to
        /// project/environment/tenant combinations when a user doesn't have world view.
        /// </summary>
        public bool GainsAccessToProjectsViaTenantsProperty { get; private set; }

        public static Scopes<TDocument, TKey> Initialize()
        {
            return new Scopes<TDocument, TKey>();
        }

        public void AddSingleScopeProperty(Expression<Func<TDocument, string?>> modelProperty,
                                           PermissionScopeType scope)
        {
            singleValueScopes.Add(new SingleValuePropertyRestrictionScope<TDocument>(modelProperty, scope));
        }

        /// <summary>
        /// Same as the string overload but for a property typed as TScopeId, stored through the
        /// two-argument scope class.
        /// </summary>
        public void AddSingleScopeProperty<TScopeId>(Expression<Func<TDocument, TScopeId?>> modelProperty,
                                                     PermissionScopeType scope)
        {
            singleValueScopes.Add(new SingleValuePropertyRestrictionScope<TDocument, TScopeId>(modelProperty, scope));
        }

        public void AddMultiScopeProperty(Expression<Func<TDocument, IReadOnlySet<string>?>> modelProperty,
                                          PermissionScopeType scope)
        {
            multiValueScopes.Add(new MultiValuePropertyRestrictionScope<TDocument>(modelProperty, scope));
        }

        public void AddMultiScopeProperty<TReferenceKey>(Expression<Func<TDocument, IReadOnlySet<TReferenceKey>?>> modelProperty,
                                                         PermissionScopeType scope) where TReferenceKey : class
        {
            multiValueScopes.Add(new MultiValuePropertyRestrictionScope<TDocument, TReferenceKey>(modelProperty, scope));
        }

        /// <summary>
        /// A single-value Projects scope takes precedence over a multi-value one, and either counts
        /// only if it is a PropertyRestrictionScope, since the as cast yields null otherwise. With
        /// no Projects scope the call throws and the flag stays false, so it must follow the
        /// project property registration; calling it again just sets true again.
        /// </summary>
        public void GainAccessToProjectsViaTenants()
        {
            var scope = singleValueScopes.SingleOrDefault(s => s.Scope == PermissionScopeType.Projects) as PropertyRestrictionScope;
            var multiValueScope = multiValueScopes.SingleOrDefault(s => s.Scope == PermissionScopeType.Projects) as PropertyRestrictionScope;
            scope ??= multiValueScope;

            if (scope == null)
                throw new InvalidOperationException("This document must first be scoped on projects in order to gain access to projects via tenants (i.e. AddProjectScopeProperty).");

            GainsAccessToProjectsViaTenantsProperty = true;
        }
    }
}
