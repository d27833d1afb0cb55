/*
 * Works out which approval policy applies when a project deploys to an environment, or null when
 * none does. Resolve checks a feature toggle first. It then asks the configuration retriever for a
 * directly configured policy. Only when there is none does it load tags, keep those on the project
 * and on the environment, and query the policy store for policies naming both kinds. When several
 * policies match, MergePolicies combines them into one resultant policy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.ApprovalPolicy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Tags;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Approvals
{
    public class ApprovalPolicyResolver : IApprovalPolicyResolver
    {
        private readonly IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore;
        private readonly TagsLoader tagsLoader;
        private readonly OctopusApprovalsFeatureToggle octopusApprovalsFeatureToggle;
        private readonly IApprovalsConfigurationPolicyRetriever approvalsConfigurationPolicyRetriever;

        public ApprovalPolicyResolver(
            IReadOnlyDocumentStore<ApprovalPolicy, ApprovalPolicyId> approvalPolicyDocumentStore,
            TagsLoader tagsLoader,
            OctopusApprovalsFeatureToggle octopusApprovalsFeatureToggle,
            IApprovalsConfigurationPolicyRetriever approvalsConfigurationPolicyRetriever)
        {
            this.approvalPolicyDocumentStore = approvalPolicyDocumentStore;
            this.tagsLoader = tagsLoader;
            this.octopusApprovalsFeatureToggle = octopusApprovalsFeatureToggle;
            this.approvalsConfigurationPolicyRetriever = approvalsConfigurationPolicyRetriever;
        }

        public async Task<ResultantApprovalPolicy?> Resolve(Project project, DeploymentEnvironmentBase environment, CancellationToken ct)
        {
            // With the toggle off, neither the configuration nor the store is consulted.
            if (!await octopusApprovalsFeatureToggle.IsEnabled(ct))
                return null;

            // A directly configured policy takes precedence, and tags are then never loaded.
            var policyFromConfiguration = await GetPolicyFromDirectConfiguration(project, environment, ct);
            if (policyFromConfiguration != null)
                return policyFromConfiguration;

            var tags = tagsLoader.Load(project, environment);

            var tagMatches = tags.Where(t => project.GetTagIds().Contains(t.Key.Value)).ToList();
            var environmentMatches = tags.Where(t => environment.GetTagIds().Contains(t.Key.Value)).ToList();

            var environmentIds = environmentMatches.Select(t => t.Key).ToList();
            var projectIds = tagMatches.Select(t => t.Key).ToList();

            // A policy matches only when it shares at least one environment tag and at least one
            // project tag, so if either list is empty nothing matches.
            var policyMatches = await approvalPolicyDocumentStore.Query()
                .Where(ap => environmentIds.Any(e => ap.EnvironmentTags.Contains(e))
                    && projectIds.Any(p => ap.ProjectTags.Contains(p)))
                .ToListAsync(ct);

            // Zero matches yields null, one match is converted as is, and more are merged.
            return policyMatches.Count switch
            {
                0 => null,
                1 => policyMatches.First().ToResultantApprovalPolicy(),
                _ => MergePolicies(policyMatches)
            };
        }

        private async Task<ResultantApprovalPolicy?> GetPolicyFromDirectConfiguration(Project project, DeploymentEnvironmentBase environment, CancellationToken ct)
        {
            return await approvalsConfigurationPolicyRetriever.GetConfiguredApprovalPolicy(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), ct);
        }

        private ResultantApprovalPolicy MergePolicies(List<ApprovalPolicy> policyMatches)
        {
            // The strictest count wins: policies requiring 1 and 3 approvers give 3.
            var minimumApproversRequired = policyMatches.Max(p => p.MinimumApproversRequired);
            // The hash sets collapse teams and users named by more than one policy.
            var approvingTeamIds = policyMatches.SelectMany(p => p.ApprovingTeamIds).ToHashSet();
            var approvingUserIds = policyMatches.SelectMany(p => p.ApprovingUserIds).ToHashSet();
            var resultantPolicy = ResultantApprovalPolicy.Create(minimumApproversRequired, approvingUserIds, approvingTeamIds);
            // The Id lists every contributing policy, so policies A and B give "A,B".
            resultantPolicy.Id = string.Join(",", policyMatches.Select(p => p.Id));
            return resultantPolicy;
        }
    }
}
