/*
 * Decides, without touching storage, what must change to bring the stored community templates in
 * line with the latest library list. Stored templates are keyed by ExternalId and matched against
 * each library element's Id. A match with a higher library version becomes an upgrade, any other
 * match becomes a metadata update, and an unmatched library element becomes an addition. Stored
 * templates missing from the library become deletions unless their own Id is in the used set. All
 * four lists are collected in one SynchronisationResult.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates.Json;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using System.Linq;

namespace CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates
{
    class CommunityTemplatesSynchroniser
    {
        public SynchronisationResult Synchronise(
            HashSet<string> usedCommunityActionTemplateIds,
            IList<CommunityActionTemplate> existingTemplates,
            CommunityActionTemplateElement[] latestTemplates,
            ITaskLog taskLog)
        {
            var results = new SynchronisationResult();

            // Two stored templates with the same ExternalId make ToDictionary throw, which ends
            // the whole synchronisation.
            var existingTemplatesMap = existingTemplates.ToDictionary(et => et.ExternalId, et => et);

            DetermineUpdatesAndAdditions(latestTemplates, existingTemplatesMap, results);
            DetermineDeletions(latestTemplates, existingTemplatesMap, usedCommunityActionTemplateIds, results, taskLog);
            return results;
        }

        /// <summary>
        /// Example: stored A at v3 and B at v2, against library A at v4, B at v2 and a new C. A
        /// becomes an upgrade, B a metadata update and C an addition.
        /// </summary>
        private static void DetermineUpdatesAndAdditions(CommunityActionTemplateElement[] latestTemplates, Dictionary<System.Guid, CommunityActionTemplate> existingTemplatesMap, SynchronisationResult result)
        {
            foreach (var latestTemplate in latestTemplates)
            {
                if (existingTemplatesMap.TryGetValue(latestTemplate.Id, out var current))
                {
                    if (IsNewVersionAvailable(latestTemplate, current))
                    {
                        result.UpgradesToLatestVersion.Add(new Change(current, latestTemplate));
                    }
                    else
                    {
                        result.MetadataUpdates.Add(new Change(current, latestTemplate));
                    }
                }
                else
                {
                    result.Additions.Add(latestTemplate);
                }
            }
        }

        /// <summary>
        /// Continuing the example, a stored D absent from the library is deleted unless its Id is
        /// in the used set; in that case it is only logged and kept.
        /// </summary>
        private void DetermineDeletions(IList<CommunityActionTemplateElement> latestTemplates, IDictionary<System.Guid, CommunityActionTemplate> existingTemplates, HashSet<string> usedCommunityActionTemplateIds, SynchronisationResult result, ITaskLog taskLog)
        {
            var deletions = existingTemplates.Keys.Except(latestTemplates.Select(lt => lt.Id))
                .Select(externalId => existingTemplates[externalId])
                .ToList();

            foreach (var deletion in deletions)
            {
                // The used set comes from the CommunityActionTemplateId column of ActionTemplate,
                // so it is checked against the stored template's Id rather than its ExternalId.
                if (usedCommunityActionTemplateIds.Contains(deletion.Id))
                {
                    taskLog.Info($"{deletion.Name} has been deleted from the community library but it will be preserved because it is already installed.");
                    continue;
                }
                result.Deletions.Add(deletion);
            }
        }

        private static bool IsNewVersionAvailable(CommunityActionTemplateElement lastestTemplate, CommunityActionTemplate existingTemplate)
        {
            // The comparison is strictly greater: an equal or lower library version counts as a
            // metadata update, never a downgrade.
            return lastestTemplate.Version > existingTemplate.Version;
        }

        public class SynchronisationResult
        {
            public SynchronisationResult()
            {
                Additions = new List<CommunityActionTemplateElement>();
                UpgradesToLatestVersion = new List<Change>();
                MetadataUpdates = new List<Change>();
                Deletions = new List<CommunityActionTemplate>();
            }

            public List<CommunityActionTemplateElement> Additions { get; set; }
            public List<Change> UpgradesToLatestVersion { get; set; }
            public List<Change> MetadataUpdates { get; set; }
            public List<CommunityActionTemplate> Deletions { get; set; }
        }

        /// <summary>
        /// Pairs a stored template with the library element it should be brought in line with.
        /// </summary>
        public class Change
        {
            public Change(CommunityActionTemplate current, CommunityActionTemplateElement @new)
            {
                New = @new;
                Current = current;
            }

            public CommunityActionTemplate Current { get; private set; }
            public CommunityActionTemplateElement New { get; private set; }
        }

    }
}
