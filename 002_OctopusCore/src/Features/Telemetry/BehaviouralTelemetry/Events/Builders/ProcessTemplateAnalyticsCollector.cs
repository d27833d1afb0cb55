/*
 * Summarises which process templates a set of enabled deployment actions came from, and whether
 * each version used is the newest published one. Only actions that carry both the originating slug
 * and version properties are counted. These pairs go into a set, so repeated pairs collapse. Each
 * distinct pair then costs one store query, which finds that template's most recently published
 * version.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public static class ProcessTemplateAnalyticsCollector
    {
        public static async Task<ProcessTemplateUsageAnalytic[]> CollectProcessTemplateAnalytics(
            IEnumerable<DeploymentAction> enabledActions,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionStore,
            CancellationToken cancellationToken)
        {
            // Record value equality means that three actions using the same slug and version give
            // one entry.
            HashSet<ProcessTemplateSlugAndVersion> processTemplatesUsedByActions = new();

            foreach (var enabledAction in enabledActions)
            {
                // Both properties are required; an action with only a slug or only a version is
                // skipped.
                if (enabledAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateSlug,
                                                         out var processTemplateSlug) &&
                    enabledAction.Properties.TryGetValue(SpecialVariables.Action.ProcessTemplate.OriginatingProcessTemplateVersion,
                                                         out var processTemplateVersion))
                {
                    processTemplatesUsedByActions.Add(new(processTemplateSlug.Value, processTemplateVersion.Value));
                }
            }

            List<ProcessTemplateUsageAnalytic> processTemplateAnalytics = new();

            foreach (var processTemplate in processTemplatesUsedByActions)
            {
                // The check compares strings with ==, so a version used by an action counts as
                // latest only when it exactly equals the version string of the newest published
                // version for that slug.
                var isLatest = (await processTemplateVersionStore
                                      .Query()
                                      .Where(ptv => ptv.ProcessTemplate.Slug == processTemplate.Slug)
                                      .OrderByDescending(ptv => ptv.PublishedDate)
                                      .FirstAsync(cancellationToken)).Version
                               == processTemplate.Version;

                processTemplateAnalytics.Add(new()
                {
                    Id = processTemplate.Slug, IsLatest = isLatest, Version = processTemplate.Version
                });
            }

            return processTemplateAnalytics.ToArray();
        }
    }

    /// <summary>
    /// Key of the set above; because it is a record, two instances with equal slug and version
    /// compare as equal.
    /// </summary>
    public record ProcessTemplateSlugAndVersion(string Slug, string Version);
}
