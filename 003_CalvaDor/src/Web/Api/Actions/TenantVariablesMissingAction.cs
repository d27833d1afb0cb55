/*
 * Answers an API request listing, per tenant, the variable templates that have no value. Optional
 * tenantId, projectId and environmentId query values go to TenantVariableLoader.MisingByTenant,
 * which returns missing variables keyed by tenant id. Tenants the caller may not view missing
 * variables for are dropped. Each remaining tenant becomes a resource with a link to itself and,
 * unless turned off, a list of its visible missing variables with links to their project and
 * environment or library variable set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantVariablesMissingAction : CustomActionResponder<TenantVariablesMissingAction>
    {
        private readonly IRelationalTransaction transaction;
        private readonly TenantRoutes tenantRoutes;
        private readonly ProjectRoutes projectRoutes;
        private readonly EnvironmentRoutes environmentRoutes;
        private readonly LibraryVariableSetRoutes libraryVariableSetRoutes;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public TenantVariablesMissingAction(IRelationalTransaction transaction,
            TenantRoutes tenantRoutes,
            ProjectRoutes projectRoutes,
            EnvironmentRoutes environmentRoutes,
            LibraryVariableSetRoutes libraryVariableSetRoutes,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.transaction = transaction;
            this.tenantRoutes = tenantRoutes;
            this.projectRoutes = projectRoutes;
            this.environmentRoutes = environmentRoutes;
            this.libraryVariableSetRoutes = libraryVariableSetRoutes;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// No permission is needed at the action level because Execute checks
        /// TenantViewMissingVariables for each tenant.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override Nancy.Response Execute()
        {
            // A query value that is absent is passed on as null.
            var tenantId = Request.Query.tenantId.HasValue ? (string) Request.Query.tenantId.Value : null;
            var projectId = Request.Query.projectId.HasValue ? (string)Request.Query.projectId.Value : null;
            var environmentId = Request.Query.environmentId.HasValue ? (string)Request.Query.environmentId.Value : null;
            // includeDetails defaults to true when absent; any value other than "true" or "false"
            // (case ignored) makes bool.Parse throw a FormatException.
            var includeDetails = !Request.Query.includeDetails.HasValue || bool.Parse((string)Request.Query.includeDetails.Value);

            var loader = new TenantVariableLoader(transaction);
            // MisingByTenant is called at once, but the Where and Select are deferred and run only
            // when the sequence is enumerated.
            var tenantsMissingVariables = loader.MisingByTenant(tenantId, projectId, environmentId)
                .Where(kvp => singlePartitionPrincipal.IsAuthorizedFor(Permission.TenantViewMissingVariables, kvp.Key))
                .Select(kvp => MapToTenantVariablesResource(kvp, includeDetails));
            
            return Response.AsOctopusJson(tenantsMissingVariables);
        }

        TenantsMissingVariablesResource MapToTenantVariablesResource(KeyValuePair<string, List<EvaluatedTenantVariable>> kvp, bool includeDetails)
        {
            var resource = new TenantsMissingVariablesResource(kvp.Key);
            // With includeDetails=false, MissingVariables is not assigned, so the resource holds
            // only the tenant id and its link.
            if (includeDetails)
            {
                resource.MissingVariables = kvp.Value.Where(variable => CanUserSeeVariable(kvp, variable))
                    .Select(MissingVariableResourceMapper);
            }
            resource.Links.Add("Tenant", UrlTemplate.Resolve(tenantRoutes.Get, new {id = kvp.Key}));
            return resource;
        }

        /// <summary>
        /// Variables owned by a library variable set (IsProject false) are always shown. A project
        /// variable needs both ProjectView and EnvironmentView for this tenant, its owning project
        /// and its environment; "projectgroups-*" is passed as the project group argument of the
        /// ProjectView check.
        /// </summary>
        private bool CanUserSeeVariable(KeyValuePair<string, List<EvaluatedTenantVariable>> kvp, EvaluatedTenantVariable variable)
        {
            return !variable.IsProject || (singlePartitionPrincipal.IsAuthorizedFor(Permission.ProjectView, kvp.Key, variable.OwnerId, variable.EnvironmentId, "projectgroups-*")
                                            && singlePartitionPrincipal.IsAuthorizedFor(Permission.EnvironmentView, kvp.Key, variable.OwnerId, variable.EnvironmentId));
        }
        /// <summary>
        /// IsProject decides how OwnerId is read. For a project variable with OwnerId "Projects-1",
        /// ProjectId is "Projects-1" and EnvironmentId is set. Otherwise OwnerId goes to
        /// LibraryVariableSetId and the environment is left null.
        /// </summary>
        private MissingVariableResource MissingVariableResourceMapper(EvaluatedTenantVariable model)
        {
            var missingVariableResource = new MissingVariableResource
            {
                EnvironmentId = model.IsProject ? model.EnvironmentId : null,
                VariableTemplateId = model.MissingVariableTemplate.Id,
                VariableTemplateName = model.MissingVariableTemplate.Name,

                ProjectId = model.IsProject ? model.OwnerId : null,
                LibraryVariableSetId= model.IsProject ? null : model.OwnerId,
            };
            if (model.IsProject)
            {
                missingVariableResource.Links.Add("Project", UrlTemplate.Resolve(projectRoutes.Get, new {id = model.OwnerId}));
                missingVariableResource.Links.Add("Environment", UrlTemplate.Resolve(environmentRoutes.Get, new {id = model.EnvironmentId}));
            }
            else
            {
                missingVariableResource.Links.Add("LibraryVariableSet", UrlTemplate.Resolve(libraryVariableSetRoutes.Get, new {id = model.OwnerId}));
            }
            return missingVariableResource;
        }
    }
}
