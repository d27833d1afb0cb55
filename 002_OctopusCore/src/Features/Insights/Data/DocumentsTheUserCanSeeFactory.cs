/*
 * Builds a DocumentsTheUserCanSee for a batch of insights deployments by reading the referenced
 * projects, channels, environments and tenants from their document stores. Create runs four
 * lookups one after another. Each lookup gathers one kind of id from the deployments and calls
 * GetAllById on the matching store, then turns the returned documents into typed id/name pairs.
 * Only documents the stores return make it into the result, so a deployment whose project,
 * environment or tenant is not returned is later treated as not visible.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Environments;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Data
{
    internal class DocumentsTheUserCanSeeFactory
    {
        private readonly IDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IDocumentStore<Tenant, string> tenantStore;
        private readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentStore;

        public DocumentsTheUserCanSeeFactory(IDocumentStore<Project, string> projectStore, IReadOnlyDocumentStore<Channel, string> channelDocumentStore, IDocumentStore<Tenant, string> tenantStore, IDocumentStore<DeploymentEnvironmentBase, string> environmentStore)
        {
            this.projectStore = projectStore;
            this.channelDocumentStore = channelDocumentStore;
            this.tenantStore = tenantStore;
            this.environmentStore = environmentStore;
        }

        /// <summary>
        /// The four awaits run one after another, not in parallel. The same cancellation token goes
        /// to every store call, so a cancellation stops whichever lookup is running and skips the
        /// rest.
        /// </summary>
        public async Task<DocumentsTheUserCanSee> Create(IReadOnlyList<Model.Insights.InsightsDeployment> deployments, CancellationToken cancellationToken)
        {
            IReadOnlyList<(ProjectId id, ProjectName name)> projectIdAndNames = await GetProjectIdAndNames(deployments, cancellationToken);
            IReadOnlyList<(ChannelId id, ChannelName name)> channelIdAndNames = await GetChannelIdAndNames(deployments, cancellationToken);
            IReadOnlyList<(DeploymentEnvironmentId id, DeploymentEnvironmentName name)> environmentIdAndNames = await GetEnvironmentIdAndNames(deployments, cancellationToken);
            IReadOnlyList<(TenantId id, TenantName name)> tenantIdAndNames = await GetTenantIdAndNames(deployments, cancellationToken);

            return new DocumentsTheUserCanSee(projectIdAndNames, channelIdAndNames, environmentIdAndNames, tenantIdAndNames);
        }

        async Task<IReadOnlyList<(ProjectId id, ProjectName name)>> GetProjectIdAndNames(IReadOnlyList<Model.Insights.InsightsDeployment> deployments,
            CancellationToken cancellationToken)
        {

            // The ids are not de-duplicated here: a project shared by many deployments appears
            // once per deployment in the sequence handed to the store, and the lazy Select is only
            // enumerated by GetAllById.
            var projectIds = deployments.Select(d => d.ProjectId.Value);
            var projects = await projectStore.GetAllById(projectIds, cancellationToken);
            // The pairs are built from the returned documents, not from the requested ids, so an
            // id the store does not return is simply absent from the project map.
            return projects.Select(x => (x.Id.ToProjectId(), x.Name.ToProjectName())).ToList();
        }

        async Task<IReadOnlyList<(ChannelId id, ChannelName name)>> GetChannelIdAndNames(IReadOnlyList<Model.Insights.InsightsDeployment> deployments,
            CancellationToken cancellationToken)
        {
            // Channel names are loaded for name lookups only; DocumentsTheUserCanSee does not use
            // channels to decide visibility.
            var channelIds = deployments.Select(d => d.ChannelId.Value);
            var channels = await channelDocumentStore.GetAllById(channelIds, cancellationToken);
            return channels.Select(p => (p.Id.ToChannelId(), p.Name.ToChannelName())).ToList();
        }

        async Task<IReadOnlyList<(DeploymentEnvironmentId Id, DeploymentEnvironmentName Name)>> GetEnvironmentIdAndNames(IReadOnlyList<Model.Insights.InsightsDeployment> deployments,
            CancellationToken cancellationToken)
        {
            // Environments are read from the base-type store, so the pairs take their id and name
            // from DeploymentEnvironmentBase.
            var environmentIds = deployments.Select(d => d.EnvironmentId.Value);
            var environments = await environmentStore.GetAllById(environmentIds, cancellationToken);
            return environments.Select(x => (x.Id.ToDeploymentEnvironmentId(), x.Name.ToDeploymentEnvironmentName())).ToList();
        }

        async Task<IReadOnlyList<(TenantId Id, TenantName Name)>> GetTenantIdAndNames(IReadOnlyList<Model.Insights.InsightsDeployment> deployments,
            CancellationToken cancellationToken)
        {
            // Tenant is the only id filtered for null before reading Value, because untenanted
            // deployments carry no tenant; DocumentsTheUserCanSee.CanSee treats such a null tenant
            // as visible.
            var tenantIds = deployments.Where(d => d.TenantId != null).Select(d => d.TenantId.Value);
            var tenants = await tenantStore.GetAllById(tenantIds, cancellationToken);
            return tenants.Select(x => (x.Id.ToTenantId(), x.Name.ToTenantName())).ToList();
        }
    }
}
