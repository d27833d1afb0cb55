/*
 * Shared scope choices for permission queries over project groups, projects, environments and
 * tenants. Each public method only builds a function that adjusts a
 * PermissionsQueryScopesDefinition and passes it to the abstract WithScope, so the derived class
 * decides which definition it applies to and which builder comes back. Each kind offers named ids,
 * ForAny and ForAll, and the overloads taking an entity read its Id and forward to the id
 * overload.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Users
{
    public abstract class PermissionsScopeQueryBuilder
    {
        /// <summary>
        /// Hook that receives the adjustment and must return the builder carrying the adjusted
        /// definition.
        /// </summary>
        protected abstract PermissionsQueryBuilderWithScope WithScope(Func<PermissionsQueryScopesDefinition, PermissionsQueryScopesDefinition> getNewScopeDefinition);

        public PermissionsQueryBuilderWithScope ForProjectGroup(ProjectGroup projectGroup)
        {
            // Passes the group Id as it stands, a string; a null group throws
            // NullReferenceException here.
            return ForProjectGroup(projectGroup.Id);
        }

        public PermissionsQueryBuilderWithScope ForProjectGroup(string projectGroupId)
        {
            return WithScope(scope => scope.ForProjectGroupIds(projectGroupId));
        }

        public PermissionsQueryBuilderWithScope ForAnyProjectGroup()
        {
            return WithScope(scope => scope.ForAnyProjectGroup());
        }

        public PermissionsQueryBuilderWithScope ForAllProjectGroups()
        {
            return WithScope(scope => scope.ForAllProjectGroups());
        }

        public PermissionsQueryBuilderWithScope ForProject(Project project)
        {
            // Converts the project's Id with ToProjectId before delegating.
            return ForProject(project.Id.ToProjectId());
        }

        public PermissionsQueryBuilderWithScope ForProject(ProjectId projectId)
        {
            return WithScope(scope => scope.ForProjectIds(projectId));
        }

        /// <summary>
        /// Takes an array rather than params, so callers pass ProjectId[] explicitly;
        /// ForEnvironments does the same, while ForTenants uses params.
        /// </summary>
        public PermissionsQueryBuilderWithScope ForProjects(ProjectId[] projectIds)
        {
            return WithScope(scope => scope.ForProjectIds(projectIds));
        }

        public PermissionsQueryBuilderWithScope ForAnyProject()
        {
            return WithScope(scope => scope.ForAnyProject());
        }

        public PermissionsQueryBuilderWithScope ForAllProjects()
        {
            return WithScope(scope => scope.ForAllProjects());
        }

        public PermissionsQueryBuilderWithScope ForEnvironment(StaticDeploymentEnvironment environment)
        {
            // Same pattern as ForProject, converting the entity's Id with
            // ToDeploymentEnvironmentId.
            return ForEnvironment(environment.Id.ToDeploymentEnvironmentId());
        }

        public PermissionsQueryBuilderWithScope ForEnvironment(DeploymentEnvironmentId environmentId)
        {
            return WithScope(scope => scope.ForEnvironmentIds(environmentId));
        }

        public PermissionsQueryBuilderWithScope ForEnvironments(DeploymentEnvironmentId[] environmentIds)
        {
            return WithScope(scope => scope.ForEnvironmentIds(environmentIds));
        }

        public PermissionsQueryBuilderWithScope ForAnyEnvironment()
        {
            return WithScope(scope => scope.ForAnyEnvironment());
        }

        public PermissionsQueryBuilderWithScope ForAllEnvironments()
        {
            return WithScope(scope => scope.ForAllEnvironments());
        }

        public PermissionsQueryBuilderWithScope ForTenant(Tenant tenant)
        {
            return ForTenant(tenant.Id.ToTenantId());
        }

        public PermissionsQueryBuilderWithScope ForTenant(TenantId tenantId)
        {
            // Goes through the params overload, so one tenant becomes a one-element array and
            // ForTenant(t) equals ForTenants(t).
            return ForTenants(tenantId);
        }

        public PermissionsQueryBuilderWithScope ForTenants(params TenantId[] tenantIds)
        {
            // Calling with no arguments passes an empty array to ForTenantIds.
            return WithScope(scope => scope.ForTenantIds(tenantIds));
        }

        public PermissionsQueryBuilderWithScope ForAnyTenant()
        {
            return WithScope(scope => scope.ForAnyTenant());
        }

        public PermissionsQueryBuilderWithScope ForAllTenants()
        {
            return WithScope(scope => scope.ForAllTenants());
        }
    }
}
