/*
 * Compares the latest community library listing with the community templates already stored, and
 * sorts each one into an addition, a version upgrade, a metadata update or a deletion, collected
 * in one SynchronisationResult. Stored templates are paired with listing entries by matching their
 * ExternalId against the entry's Id. Additions and updates are decided first, then deletions.
 * Deletions also consult the project action templates, so a removed community template that is
 * still linked from one is kept and only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.CommunityLibrarySynchronisation.Json;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.CommunityLibrarySynchronisation
{
    internal class CommunityTemplatesSynchroniser
    {
        private readonly ILog log = Log.Octopus();

        public SynchronisationResult Synchronise(List<ActionTemplate> actionTemplates, IList<CommunityActionTemplate> existingTemplates, CommunityActionTemplateElement[] latestTemplates)
        {
            var result = new SynchronisationResult();

            // Keyed by ExternalId, which matches the listing's Id. ToDictionary throws if two
            // stored templates share one.
            var existingTemplatesMap = existingTemplates.ToDictionary(et => et.ExternalId, et => et);
            DetermineUpdatesAndAdditions(latestTemplates, existingTemplatesMap, result);
            DetermineDeletions(latestTemplates, existingTemplatesMap, actionTemplates, result);
            
            return result;
        }

        static void DetermineUpdatesAndAdditions(CommunityActionTemplateElement[] latestTemplates, Dictionary<Guid, CommunityActionTemplate> existingTemplatesMap, SynchronisationResult result)
        {
            // Every listing entry lands in exactly one of three lists, so none is silently
            // dropped.
            foreach (var latestTemplate in latestTemplates)
            {
                CommunityActionTemplate existingTemplate;
                if (existingTemplatesMap.TryGetValue(latestTemplate.Id, out existingTemplate))
                {
                    // For example, stored version 3 with listed version 4 is an upgrade, while
                    // listed 3, or even 2, becomes a metadata update, since only a strictly higher
                    // version counts.
                    if (IsNewVersionAvailable(latestTemplate, existingTemplate))
                    {
                        result.UpgradesToLatestVersion.Add(new Change(existingTemplate, latestTemplate));
                    }
                    else
                    {
                        result.MetadataUpdates.Add(new Change(existingTemplate, latestTemplate));
                    }
                }
                else
                {
                    // No stored template carries this Id, so the entry is new.
                    result.Additions.Add(latestTemplate);
                }
            }
        }

        void DetermineDeletions(IList<CommunityActionTemplateElement> latestTemplates, IDictionary<Guid, CommunityActionTemplate> existingTemplates, List<ActionTemplate> actionTemplates, SynchronisationResult result)
        {
            // Ids of the community templates that action templates link to. They are compared
            // below with the stored template's own Id, not its ExternalId.
            var usedTemplates = actionTemplates
                .Where(at => at.CommunityActionTemplateId != null)
                .Select(at => at.CommunityActionTemplateId)
                .ToHashSet();
            
            // Stored ExternalIds that no longer appear anywhere in the latest listing.
            foreach (var existingTemplateNotInLatest in existingTemplates.Keys.Except(latestTemplates.Select(lt => lt.Id)))
            {
                var templateToDelete = existingTemplates[existingTemplateNotInLatest];
                // A linked template is left out of Deletions and only logged, so the action
                // templates pointing at it still find it.
                if (usedTemplates.Contains(templateToDelete.Id))
                {
                    log.Info($"{templateToDelete.Name} has been deleted from the community library but it will be preserved because it is already installed.");
                }
                else
                {
                    result.Deletions.Add(templateToDelete);        
                }
            }
        }

        static bool IsNewVersionAvailable(CommunityActionTemplateElement lastestTemplate, CommunityActionTemplate existingTemplate)
        {
            return lastestTemplate.Version > existingTemplate.Version;
        }

        /// <summary>
        /// Output of Synchronise. Every list starts empty, so callers can iterate each one without
        /// null checks.
        /// </summary>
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
        /// Pairs a stored template with its latest listing entry and is used for both upgrades and
        /// metadata updates.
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
