/*
 * Maps stored project trigger executions into the resources returned to callers. The first mapper
 * copies the timestamp, flags and reason, then hands the detail to the second mapper. The second
 * mapper switches on the detail's runtime type and builds the matching feed or git detail
 * resource, carrying over the last created release id.
 */
using System;
using System.Linq;
using Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Features.ProjectTriggers.Bff.Mapping
{
    public static class ProjectTriggerExecutionExtensionMethods
    {
        public static ProjectTriggerExecutionResource ToProjectTriggerExecutionResource(this ProjectTriggerExecution source)
        {
            return new ProjectTriggerExecutionResource(
                source.ExecutedAt,
                source.RanToCompletion,
                source.ActionInvoked,
                source.Reason,
                source.Detail.ToProjectTriggerExecutionDetailResource());
        }

        public static ProjectTriggerExecutionDetailResource ToProjectTriggerExecutionDetailResource(this ProjectTriggerExecutionDetail source)
        {
            // Only the two concrete detail kinds below are recognised, so a new detail subclass
            // needs its own arm and resource class here.
            return source switch
            {
                FeedTriggerExecutionDetail feedDetail => new FeedTriggerExecutionDetailResource(
                    feedDetail.DiscoveredPackages.Select(v => new PackageVersion(
                        v.PackageId, v.Version)).ToArray())
                {
                    LastCreatedReleaseId = feedDetail.LastCreatedReleaseId
                },
                GitTriggerExecutionDetail gitDetail => new GitTriggerExecutionDetailResource(
                    gitDetail.DiscoveredCommits.Select(v => new DiscoveredGitCommitResource(
                        v.RepositoryUrl, v.GitRef, v.GitCommit)).ToArray())
                {
                    LastCreatedReleaseId = gitDetail.LastCreatedReleaseId
                },
                _ => throw new NotSupportedException("Unsupported ProjectTriggerExecutionDetail type: " + source.GetType().Name)
            };
        }
    }
}
