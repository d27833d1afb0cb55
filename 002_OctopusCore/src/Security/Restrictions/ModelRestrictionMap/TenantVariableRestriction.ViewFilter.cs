using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public partial class TenantVariableRestriction
    {
        public partial class TenantVariableRestrictionFilter
        {
            /// <summary>
            /// The query-side form of the project and environment rules in ShouldInclude. A project
            /// variable needs its project viewable; a common variable needs every project its tenant
            /// is connected to viewable. A scoped variable needs one viewable environment among its
            /// scopes; an unscoped one falls back to the environments its tenant connects for the
            /// owning project (all projects for a common variable), and passes when there are none.
            /// Null when neither permission is scoped, so no condition is added.
            /// </summary>
            static Expression<Func<TenantVariable, bool>>? FilterByProjectsAndEnvironments(
                IQueryFactory queryFactory,
                IReadOnlyCollection<IGrantForSpecificScope<Project>> projectViewGrants,
                IReadOnlyCollection<IGrantForSpecificScope<StaticDeploymentEnvironment>> environmentViewGrants)
            {
                Expression<Func<TenantVariable, bool>>? filter = null;
                var tenants = queryFactory.Query<Tenant>();

                if (!projectViewGrants.IsUnrestricted())
                {
                    var viewableProjectIds = projectViewGrants.GetAllRestrictedIds().ToArray();
                    var viewableProjects = viewableProjectIds.Select(id => id.ToProjectId()).ToArray();
                    filter = filter.CombineWithAnd(tv =>
                        tv.OwnerType == TenantVariableSetOwnerType.Project
                            ? viewableProjectIds.Contains(tv.OwnerId)
                            : tenants.Any(t => t.Id == tv.TenantId.Value && t.ProjectEnvironments.All(pe => viewableProjects.Contains(pe.ProjectId))));
                }

                if (!environmentViewGrants.IsUnrestricted())
                {
                    var viewableEnvironments = environmentViewGrants.GetAllRestrictedIds().Select(id => id.ToDeploymentEnvironmentId()).ToArray();
                    filter = filter.CombineWithAnd(tv =>
                        tv.VariableScopes.Any()
                            ? tv.VariableScopes.Any(s => viewableEnvironments.Contains(s.EnvironmentId))
                            : tenants.Any(t => t.Id == tv.TenantId.Value &&
                                (!t.ProjectEnvironments
                                     .Where(pe => tv.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet || pe.ProjectId.Value == tv.OwnerId)
                                     .SelectMany(pe => pe.DeploymentEnvironmentIds)
                                     .Any()
                                 || t.ProjectEnvironments
                                     .Where(pe => tv.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet || pe.ProjectId.Value == tv.OwnerId)
                                     .SelectMany(pe => pe.DeploymentEnvironmentIds)
                                     .Any(e => viewableEnvironments.Contains(e)))));
                }

                return filter;
            }
        }
    }
}
