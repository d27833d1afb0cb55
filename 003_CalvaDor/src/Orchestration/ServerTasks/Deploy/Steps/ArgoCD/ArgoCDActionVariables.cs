/*
 * Gathers the project, environment and optional tenant ids that an Argo CD update action needs
 * from a deployment's variables and holds them as typed ids in ArgoCDActionVariables.
 */
using System;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public class ArgoCDActionVariables
    {
        public ArgoCDActionVariables(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
        }

        public ProjectId ProjectId { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        /// <summary>
        /// Null when the deployment has no tenant.
        /// </summary>
        public TenantId? TenantId { get; }
    }

    public class ArgoCDActionVariablesFactory
    {
        public ArgoCDActionVariables CreateArgoCDActionVariables(IImmutableVariableDictionary variables)
        {
            var projectId = variables.Get(SpecialVariables.Project.Id);
            var environmentId = variables.Get(SpecialVariables.Environment.Id);
            var tenantId = variables.Get(SpecialVariables.Deployment.Tenant.Id);

            // Project and environment are required, so a null, empty or whitespace value fails the
            // activity. The tenant is not checked, so an untenanted deployment still passes.
            if (String.IsNullOrWhiteSpace(projectId) || String.IsNullOrWhiteSpace(environmentId))
                throw new ActivityFailedException("Project or Environment Id is not set in Process Variables. Cannot proceed with Argo CD Update Action.");

            // A null tenant id stays null instead of being converted.
            return new ArgoCDActionVariables(
                projectId.ToProjectId(),
                environmentId.ToDeploymentEnvironmentId(),
                tenantId?.ToTenantId());
        }
    }
}
