/*
 * Builds the functions that sort insights deployment streams into named groups for a chosen split,
 * and the function that turns a group key into a name to show. For the project group and tenant
 * tag set splits, GetGroupingKeysSelector first loads the related documents for just the given
 * deployments, so the selector it returns works from in-memory dictionaries. A selector returns a
 * list because a stream may fall into no group or into several, as with environment groups or
 * tags. GetGroupKeyToUserVisibleNameMapper should be given the same split, so that it reads keys
 * the way that split's selector produced them.
 */
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Insights.Reports
{
    internal class InsightsGroupKeyForSplitSelectionFactory : IInsightsGroupKeyForSplitSelectionFactory
    {
        readonly IDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IDocumentStore<Model.Tenants.Tenant, string> tenantStore;
        readonly IDocumentStore<Model.TagSets.TagSet, string> tagSetStore;

        public InsightsGroupKeyForSplitSelectionFactory(IDocumentStore<Project, string> projectStore,
                                                        IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
                                                        IDocumentStore<Model.Tenants.Tenant, string> tenantStore,
                                                        IDocumentStore<Model.TagSets.TagSet, string> tagSetStore)
        {
            this.projectStore = projectStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.tenantStore = tenantStore;
            this.tagSetStore = tagSetStore;
        }

        /// <summary>
        /// Deployments are read only by the ProjectGroup and TenantTagSet cases, and tagSetId only
        /// by TenantTagSet; every other case returns a lambda with no store access.
        /// </summary>
        public async Task<Func<InsightsDeploymentStream, IReadOnlyList<string>>> GetGroupingKeysSelector(Model.Insights.InsightsReport report,
                                                                                                          InsightsMetricsSplit split,
                                                                                                          CalvaDor.MessageContracts.Features.TagSets.TagSetId tagSetId,
                                                                                                          IReadOnlyList<InsightsDeployment> deployments,
                                                                                                          CancellationToken cancellationToken)
        {
            return split switch
            {
                InsightsMetricsSplit.None => _ => ["All"],
                InsightsMetricsSplit.Project => k => [k.ProjectId.Value],
                InsightsMetricsSplit.ProjectGroup => await CreateByProjectGroup(deployments, cancellationToken),
                InsightsMetricsSplit.Environment => k => [k.EnvironmentId.Value],
                InsightsMetricsSplit.EnvironmentGroup => stream =>
                {
                    return report.EnvironmentGroups.Where(g => g.Environments.Contains(stream.EnvironmentId)).Select(g => g.Name).ToArray();
                },
                InsightsMetricsSplit.Tenant => k => k.TenantId != null
                    ? [k.TenantId.Value]
                    : Array.Empty<string>(),
                InsightsMetricsSplit.TenantTagSet => await CreateByTagSet(deployments, tagSetId, cancellationToken),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Project, environment and tenant keys are ids, so they are looked up by name in
        /// DocumentsTheUserCanSee, and the mapper returns null when GetNameOrNull does. The other
        /// splits already produce names or "All", so those keys pass through unchanged.
        /// </summary>
        public Func<string, string> GetGroupKeyToUserVisibleNameMapper(InsightsDataPond pond, InsightsMetricsSplit split)
        {
            return split switch
            {
                InsightsMetricsSplit.Project => k => pond.DocumentsTheUserCanSee.GetNameOrNull(k.ToProjectId())?.Value,
                InsightsMetricsSplit.Environment => k => pond.DocumentsTheUserCanSee.GetNameOrNull(k.ToDeploymentEnvironmentId())?.Value,
                InsightsMetricsSplit.Tenant => k => pond.DocumentsTheUserCanSee.GetNameOrNull(k.ToTenantId())?.Value,
                _ => k => k
            };
        }

        async Task<Func<InsightsDeploymentStream, IReadOnlyList<string>>> CreateByProjectGroup(IReadOnlyList<InsightsDeployment> deployments, CancellationToken cancellationToken)
        {
            // Fetches only the distinct projects named by the deployments, then only their
            // distinct groups, so two store calls cover the whole batch.
            var projects = await projectStore.TryGetManyAsync(deployments.Select(d => d.ProjectId.Value).Distinct().ToArray(), cancellationToken);
            // Keys are converted with ToProjectId so the selector can look up a stream's ProjectId
            // directly.
            var projectMap = projects.ToDictionary(p => p.Id.ToProjectId());
            var projectGroupIds = projects.Select(p => p.ProjectGroupId).Distinct().ToArray();
            var projectGroups = await projectGroupDocumentStore.TryGetManyAsync(projectGroupIds, cancellationToken);
            var groupMap = projectGroups.ToDictionary(d => d.Id);

            return key =>
            {
                // A stream whose project, or whose project's group, was not among the loaded
                // documents gets an empty array and so falls in no group.
                if (!projectMap.TryGetValue(key.ProjectId, out var project))
                    return Array.Empty<string>();

                if (!groupMap.TryGetValue(project.ProjectGroupId, out var group))
                    return Array.Empty<string>();

                return [group.Name];
            };
        }

        async Task<Func<InsightsDeploymentStream, IReadOnlyList<string>>> CreateByTagSet(IReadOnlyList<InsightsDeployment> deployments, CalvaDor.MessageContracts.Features.TagSets.TagSetId tagSetId, CancellationToken cancellationToken)
        {
            // Deployments without a tenant are skipped, matching the selector below, which gives
            // them no key.
            var tenantIds = deployments.Where(d => d.TenantId != null).Select(d => d.TenantId.Value).Distinct().ToArray();
            var tenants = await tenantStore.TryGetManyAsync(tenantIds, cancellationToken);
            var tagSet = await tagSetStore.GetAsync(tagSetId.ToString(), cancellationToken);

            // For each tenant, precomputes the names of this tag set's tags the tenant carries, in
            // tag set order. For example, with tags A and B and a tenant carrying only B, that
            // tenant maps to [B]. A tenant with none of the tags maps to an empty array.
            var lookup = tenants.ToDictionary(tenant => tenant.Id.ToTenantId(),
                tenant => tagSet.Tags.Where(t => tenant.GetTenantTags().Contains(t.Id)).Select(t => t.Name).ToArray());

            // Streams without a tenant, or whose tenant was not among the loaded tenants, get no
            // key.
            return key => key.TenantId != null && lookup.TryGetValue(key.TenantId, out var names) ? names : Array.Empty<string>();
        }
    }
}
