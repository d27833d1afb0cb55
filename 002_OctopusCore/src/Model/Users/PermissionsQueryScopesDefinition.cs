/*
 * Describes, immutably, which project groups, projects, environments and tenants a permission
 * query covers. A query starts from Undefined, and each For* method returns a new instance in
 * which one of the four ScopeDefinition values is replaced and the other three are carried over.
 * ForAnyScope widens only those scope types that IPermissionScopes links to the permission.
 * CreateAuthorizationRequest then maps each scope onto an AuthorizationRequestForSpecificScope.
 * The nested ScopeDefinition records whether its scope was set, its mode (Anything, All or
 * SpecificDocuments) and the ids gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Users
{
    public class PermissionsQueryScopesDefinition
    {
        /// <summary>
        /// One scope per document type; because the fields are readonly, each change goes through a
        /// constructor call that copies the untouched scopes.
        /// </summary>
        readonly ScopeDefinition<ProjectGroup> projectGroups;
        readonly ScopeDefinition<Project> projects;
        readonly ScopeDefinition<StaticDeploymentEnvironment> environments;
        readonly ScopeDefinition<Tenant> tenants;

        PermissionsQueryScopesDefinition(
            ScopeDefinition<ProjectGroup> projectGroups,
            ScopeDefinition<Project> projects,
            ScopeDefinition<StaticDeploymentEnvironment> environments,
            ScopeDefinition<Tenant> tenants)
        {
            this.projectGroups = projectGroups;
            this.projects = projects;
            this.environments = environments;
            this.tenants = tenants;
        }

        /// <summary>
        /// Starting point for a query: all four scopes are undefined, which
        /// CreateAuthorizationRequest reports as unrelated to the permission.
        /// </summary>
        public static PermissionsQueryScopesDefinition Undefined()
        {
            return new PermissionsQueryScopesDefinition(
                ScopeDefinition<ProjectGroup>.Undefined(),
                ScopeDefinition<Project>.Undefined(),
                ScopeDefinition<StaticDeploymentEnvironment>.Undefined(),
                ScopeDefinition<Tenant>.Undefined());
        }

        /// <summary>
        /// Adds to any ids given earlier, so ForProjectGroupIds("a").ForProjectGroupIds("b") covers
        /// both a and b; throws if this scope was already set to any or all, or if an id is null or
        /// empty.
        /// </summary>
        public PermissionsQueryScopesDefinition ForProjectGroupIds(params string[] projectGroupsIds)
            => SetProjectGroupScope(pgs => pgs.AddDocumentIds(projectGroupsIds));

        public PermissionsQueryScopesDefinition ForAnyProjectGroup()
            => SetProjectGroupScope(pgs => pgs.SetAccessToAnyDocuments());

        public PermissionsQueryScopesDefinition ForAllProjectGroups()
            => SetProjectGroupScope(pgs => pgs.SetAccessToAllDocuments());

        PermissionsQueryScopesDefinition SetProjectGroupScope(Func<ScopeDefinition<ProjectGroup>, ScopeDefinition<ProjectGroup>> getNewScopeDefinition)
        {
            return new PermissionsQueryScopesDefinition(
                getNewScopeDefinition(projectGroups),
                projects,
                environments,
                tenants);
        }

        /// <summary>
        /// The typed ids are unwrapped to their string Value before they are stored, because
        /// ScopeDefinition keeps plain strings.
        /// </summary>
        public PermissionsQueryScopesDefinition ForProjectIds(params ProjectId[] projectIds)
            => SetProjectScope(ps => ps.AddDocumentIds(projectIds.Select(p => p.Value).ToArray()));

        public PermissionsQueryScopesDefinition ForAnyProject()
            => SetProjectScope(ps => ps.SetAccessToAnyDocuments());

        /// <summary>
        /// Order matters: ForProjectIds then ForAllProjects drops the ids, but ForAllProjects then
        /// ForProjectIds throws InvalidOperationException.
        /// </summary>
        public PermissionsQueryScopesDefinition ForAllProjects()
            => SetProjectScope(ps => ps.SetAccessToAllDocuments());

        PermissionsQueryScopesDefinition SetProjectScope(Func<ScopeDefinition<Project>, ScopeDefinition<Project>> getNewScopeDefinition)
        {
            return new PermissionsQueryScopesDefinition(
                projectGroups,
                getNewScopeDefinition(projects),
                environments,
                tenants);
        }

        public PermissionsQueryScopesDefinition ForEnvironmentIds(params DeploymentEnvironmentId[] environmentIds)
            => SetEnvironmentScope(es => es.AddDocumentIds(environmentIds.Select(x => x.Value).ToArray()));

        public PermissionsQueryScopesDefinition ForAnyEnvironment()
            => SetEnvironmentScope(es => es.SetAccessToAnyDocuments());

        public PermissionsQueryScopesDefinition ForAllEnvironments()
            => SetEnvironmentScope(es => es.SetAccessToAllDocuments());

        PermissionsQueryScopesDefinition SetEnvironmentScope(Func<ScopeDefinition<StaticDeploymentEnvironment>, ScopeDefinition<StaticDeploymentEnvironment>> getNewScopeDefinition)
        {
            return new PermissionsQueryScopesDefinition(
                projectGroups,
                projects,
                getNewScopeDefinition(environments),
                tenants);
        }

        public PermissionsQueryScopesDefinition ForTenantIds(params TenantId[] tenantIds)
            => SetTenantScope(ts => ts.AddDocumentIds(tenantIds.Select(x => x.Value).ToArray()));

        public PermissionsQueryScopesDefinition ForAnyTenant()
            => SetTenantScope(ts => ts.SetAccessToAnyDocuments());

        public PermissionsQueryScopesDefinition ForAllTenants()
            => SetTenantScope(ts => ts.SetAccessToAllDocuments());

        PermissionsQueryScopesDefinition SetTenantScope(Func<ScopeDefinition<Tenant>, ScopeDefinition<Tenant>> getNewScopeDefinition)
        {
            return new PermissionsQueryScopesDefinition(
                projectGroups,
                projects,
                environments,
                getNewScopeDefinition(tenants));
        }
        
        /// <summary>
        /// Sets "any" only on the scope types that GetScopeTypesFor returns for the permission; for
        /// example, if it returns Projects and Environments, the project-group and tenant scopes
        /// keep whatever this instance already had. It starts from this instance, so scopes set
        /// earlier on unrelated types stay as they are.
        /// </summary>
        public PermissionsQueryScopesDefinition ForAnyScope(
            IPermissionScopes permissionScopes,
            Permission permission)
        {
            // The result goes into a set, so each of the four checks below is a lookup, and
            // duplicate scope types returned by the service do no harm.
            var relatedPermissionScopes = permissionScopes.GetScopeTypesFor(permission).ToHashSet();

            return IfScopeRelatesToPermission(PermissionScopeType.ProjectGroups, relatedPermissionScopes, d => d.ForAnyProjectGroup())
                .IfScopeRelatesToPermission(PermissionScopeType.Projects, relatedPermissionScopes, d => d.ForAnyProject())
                .IfScopeRelatesToPermission(PermissionScopeType.Environments, relatedPermissionScopes, d => d.ForAnyEnvironment())
                .IfScopeRelatesToPermission(PermissionScopeType.Tenants, relatedPermissionScopes, d => d.ForAnyTenant());
        }

        /// <summary>
        /// Applies the change only when scopeType appears in the related set; otherwise it returns
        /// this same instance, which is safe to share because the type is immutable.
        /// </summary>
        PermissionsQueryScopesDefinition IfScopeRelatesToPermission(
            PermissionScopeType scopeType,
            ISet<PermissionScopeType>relatedPermissionScopes,
            Func<PermissionsQueryScopesDefinition, PermissionsQueryScopesDefinition> getNewScopeDefinition)
        {
            if (!relatedPermissionScopes.Contains(scopeType))
                return this;
            return getNewScopeDefinition(this);
        }

        /// <summary>
        /// Each scope converts itself, and undefined scopes become UnrelatedToThisPermission.
        /// Projects are passed ahead of project groups, the same argument order used in
        /// UnscopablePermissionsQueryBuilder.
        /// </summary>
        public AuthorizationRequest CreateAuthorizationRequest(IPermissionScopes permissionScopes, Permission permission)
        {
            return new AuthorizationRequest(
                permissionScopes,
                permission,
                projects.CreateAuthorizationRequestForScope(),
                projectGroups.CreateAuthorizationRequestForScope(),
                environments.CreateAuthorizationRequestForScope(),
                tenants.CreateAuthorizationRequestForScope());
        }

        /// <summary>
        /// TScopeDocument is not stored; it only types the request that
        /// CreateAuthorizationRequestForScope returns, which keeps the four scopes apart.
        /// </summary>
        class ScopeDefinition<TScopeDocument>
        {
            /// <summary>
            /// False only for instances made by Undefined; every other path sets it to true, and
            /// while it is false the other two fields are ignored when the scope is read.
            /// </summary>
            readonly bool hasBeenDefined;
            readonly ScopedTo scopedTo;
            readonly IEnumerable<string> documentIds;

            ScopeDefinition(bool hasBeenDefined, ScopedTo scopedTo, IEnumerable<string> documentIds)
            {
                this.hasBeenDefined = hasBeenDefined;
                this.scopedTo = scopedTo;
                this.documentIds = documentIds;
            }

            public static ScopeDefinition<TScopeDocument> Undefined()
            {
                // Uses the SpecificDocuments mode with no ids, so that AddDocumentIds can be
                // called straight on an undefined scope.
                return new(false, ScopedTo.SpecificDocuments, Enumerable.Empty<string>());
            }

            /// <summary>
            /// Accepts ids only in SpecificDocuments mode; once a scope is set to any or all,
            /// adding ids is treated as a conflicting configuration and throws.
            /// </summary>
            public ScopeDefinition<TScopeDocument> AddDocumentIds(string[] newDocumentIds)
            {
                switch (scopedTo)
                {
                    case ScopedTo.Anything:
                        throw new InvalidOperationException("This scope has already been configured with access to *any* document");
                    case ScopedTo.All:
                        throw new InvalidOperationException("This scope has already been configured with access to *all* documents");
                    case ScopedTo.SpecificDocuments:
                        // All ids are checked before any are added, so one bad id leaves the scope
                        // unchanged. An empty array passes and still marks the scope as defined,
                        // so ForProjectIds() with no arguments asks for access to zero specific
                        // projects.
                        if (newDocumentIds.Any(ids => ids.IsNullOrEmpty()))
                            throw new InvalidOperationException("Cannot query the permissions system with null or empty ids.");
                        // Concat is lazy: the ids are chained, not materialised, until
                        // CreateAuthorizationRequestForScope calls ToArray.
                        return new ScopeDefinition<TScopeDocument>(true, scopedTo, documentIds.Concat(newDocumentIds));
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Discards any ids added earlier; "any" asks whether some document of this type is
            /// reachable.
            /// </summary>
            public ScopeDefinition<TScopeDocument> SetAccessToAnyDocuments()
            {
                return new ScopeDefinition<TScopeDocument>(true, ScopedTo.Anything, Enumerable.Empty<string>());
            }

            /// <summary>
            /// Also discards earlier ids; "all" asks for access that is not restricted to
            /// particular documents of this type.
            /// </summary>
            public ScopeDefinition<TScopeDocument> SetAccessToAllDocuments()
            {
                return new ScopeDefinition<TScopeDocument>(true, ScopedTo.All, Enumerable.Empty<string>());
            }

            /// <summary>
            /// Returns the caller's wildcard for the Anything mode, nothing for All or for an
            /// undefined scope, and the stored ids otherwise; so All and undefined give the same
            /// output here.
            /// </summary>
            public IEnumerable<string> DocumentIds(string wildcardValue)
            {
                if (!hasBeenDefined) return Enumerable.Empty<string>();

                switch (scopedTo)
                {
                    case ScopedTo.Anything:
                        return new [] { wildcardValue };
                    case ScopedTo.All:
                        return Enumerable.Empty<string>();
                    case ScopedTo.SpecificDocuments:
                        return documentIds;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            /// <summary>
            /// Maps the mode onto a request: undefined gives UnrelatedToThisPermission, Anything
            /// gives CanBeAnything, All gives MustBeUnrestricted, and SpecificDocuments gives
            /// MustHaveAccessToSpecificDocuments with the ids gathered so far.
            /// </summary>
            public AuthorizationRequestForSpecificScope<TScopeDocument> CreateAuthorizationRequestForScope()
            {
                if (!hasBeenDefined) return AuthorizationRequestForSpecificScope<TScopeDocument>.UnrelatedToThisPermission();

                switch (scopedTo)
                {
                    case ScopedTo.Anything:
                        return AuthorizationRequestForSpecificScope<TScopeDocument>.CanBeAnything();
                    case ScopedTo.All:
                        return AuthorizationRequestForSpecificScope<TScopeDocument>.MustBeUnrestricted();
                    case ScopedTo.SpecificDocuments:
                        return AuthorizationRequestForSpecificScope<TScopeDocument>.MustHaveAccessToSpecificDocuments(documentIds.ToArray());
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            
            /// <summary>
            /// Every switch above covers these three members, and its default branch throws only
            /// for values outside them.
            /// </summary>
            enum ScopedTo { Anything, All, SpecificDocuments }
        }
    }
}
