/*
 * Builds the search entries for action templates from two sources: templates installed in a space
 * and templates in the community library. QueryReadModels loads the installed templates and the
 * whole community store, then indexes the community entries by id so that each installed template
 * linked to one can get its community category and an update flag. QueryCommunityReadModels takes
 * installed entries that were already built and uses their community ids to leave out community
 * templates that are already installed. Both paths give each entry a Logo link, with a
 * cache-buster built from its logo attachment key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Model;
using Octopus.Core.Model.Icons;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates
{
    public static class SearchActionTemplateQueryExtensionMethods
    {
        /// <summary>
        /// Installed templates as search entries, each checked against the community library for a
        /// newer version and for its community category.
        /// </summary>
        public static async Task<List<ActionTemplateSearchResource>> QueryReadModels(this IQueryable<ActionTemplate> query,
            IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore,
            CancellationToken cancellationToken)
        {
            var installedTemplates = await query.ToListAsync(cancellationToken);
            // When nothing is installed, the method returns at once and the community store is
            // never queried.
            if (installedTemplates.Count == 0)
                return [];

            // The community store is loaded in full and keyed by template id. ToDictionary throws
            // if two community templates share an id.
            var communityStepsLookup = (await communityActionTemplateStore.Query().ToListAsync(cancellationToken))
                .ToDictionary(t => t.Id, t => new CommunityActionVersionCategoryWebsite(t.Version, t.Category, t.Website));

            return installedTemplates.Select(t => new ActionTemplateSearchResource
                {
                    Id = t.Id,
                    SpaceId = t.SpaceId,
                    Type = t.ActionType,
                    Name = t.Name,
                    Description = t.Description,
                    Version = t.Version.ToString(),
                    IsInstalled = true,
                    IsBuiltIn = false,
                    Categories = CommunityStepCategories(t.CommunityActionTemplateId, communityStepsLookup),
                    HasUpdate = HasUpdate(t.Version, t.CommunityActionTemplateId, communityStepsLookup),
                    CommunityActionTemplateId = t.CommunityActionTemplateId,
                    Links = LogoLinkForInstalledTemplate(t.SpaceId, t.Id, t.LogoAttachmentKey?.Value!)
                })
                .ToList();
        }

        /// <summary>
        /// Community templates as search entries, leaving out those already installed from the
        /// community library.
        /// </summary>
        public static async Task<List<ActionTemplateSearchResource>> QueryCommunityReadModels(this IQueryable<CommunityActionTemplate> query,
            IEnumerable<ActionTemplateSearchResource> installedActionTemplates,
            CancellationToken cancellationToken)
        {
            // Installed entries with a null or empty community id were not installed from the
            // library, so they are not used to filter anything out.
            var installedCommunityTemplateIds = installedActionTemplates
                .Where(t => !string.IsNullOrEmpty(t.CommunityActionTemplateId))
                .Select(t => t.CommunityActionTemplateId!)
                .ToHashSet();

            // The filter and the sort by name both run in memory, after every community template
            // has been loaded.
            return (await query.ToListAsync(cancellationToken))
                .Where(t => !installedCommunityTemplateIds.Contains(t.Id))
                .Select(t => new ActionTemplateSearchResource
                {
                    Id = t.Id,
                    Type = t.ActionType,
                    Name = t.Name,
                    Description = t.Description,
                    Version = t.Version.ToString(),
                    IsInstalled = false,
                    IsBuiltIn = false,
                    Categories = CommunityStepCategories(t.Category),
                    CommunityActionTemplateId = t.Id,
                    Links = LogoLinkForSearchTemplate(t.Id, t.LogoAttachmentKey?.Value!)
                })
                .OrderBy(t => t.Name)
                .ToList();
        }

        /// <summary>
        /// Community entries always carry the community category id last. For example, "Azure"
        /// gives ["Azure", community id], and an empty category gives only [community id].
        /// </summary>
        static List<string> CommunityStepCategories(string category)
        {
            if (string.IsNullOrEmpty(category))
                return [ActionTemplateActionHandlerCategories.CommunityActionHandlerCategory.Id];

            return [category, ActionTemplateActionHandlerCategories.CommunityActionHandlerCategory.Id];
        }

        static LinkCollection LogoLinkForSearchTemplate(string id, string logoAttachmentKeyString)
        {
            // An empty key string becomes a null key, so the cache-buster gets no attachment key
            // and no icon.
            var logoAttachmentKey = string.IsNullOrEmpty(logoAttachmentKeyString) ? null : new LogoAttachmentKey(logoAttachmentKeyString);
            return new LinkCollection()
                .Add("Logo", UrlTemplate.Resolve(Route.Api.ForSystem().CommunityActionTemplates.Logo, new { id, cb = CacheBuster.MakeKey(logoAttachmentKey, (Icon?)null) }, false));
        }

        /// <summary>
        /// Uses the route scoped to the space, while community templates use the system route.
        /// </summary>
        static LinkCollection LogoLinkForInstalledTemplate(SpaceId spaceId, string id, string logoAttachmentKeyString)
        {
            var logoAttachmentKey = string.IsNullOrEmpty(logoAttachmentKeyString) ? null : new LogoAttachmentKey(logoAttachmentKeyString);
            return new LinkCollection()
                .Add("Logo", UrlTemplate.Resolve(Route.Api.ForMixed(spaceId).ActionTemplatesV2.Logo, new { id, cb = CacheBuster.MakeKey(logoAttachmentKey, (Icon?)null) }, false));
        }

        /// <summary>
        /// Installed templates always start with the step-template category. The community category
        /// is added only when the template is linked to a community entry and that entry exists in
        /// the lookup. For example, a linked "Azure" template gives [step template id, "Azure"].
        /// </summary>
        static List<string> CommunityStepCategories(string communityActionTemplateId, Dictionary<string, CommunityActionVersionCategoryWebsite> communityStepsLookup)
        {
            var categories = new List<string> { ActionTemplateActionHandlerCategories.StepTemplateActionHandlerCategory.Id };
            if (string.IsNullOrEmpty(communityActionTemplateId))
                return categories;

            if (!communityStepsLookup.TryGetValue(communityActionTemplateId, out var communityStep))
                return categories;

            categories.Add(communityStep.Category);
            return categories;
        }

        /// <summary>
        /// An update is reported only when the template links to a community entry that exists and
        /// has a higher version. Installed version 3 against community version 5 gives true, and
        /// equal versions give false.
        /// </summary>
        static bool HasUpdate(int version, string communityActionTemplateId, Dictionary<string, CommunityActionVersionCategoryWebsite> communityStepsLookup)
        {
            if (string.IsNullOrEmpty(communityActionTemplateId))
                return false;

            if (!communityStepsLookup.TryGetValue(communityActionTemplateId, out var communityStep))
                return false;

            return version < communityStep.Version;
        }

        static string? CommunityStepWebsite(string communityActionTemplateId, Dictionary<string, CommunityActionVersionCategoryWebsite> communityStepsLookup)
        {
            if (string.IsNullOrEmpty(communityActionTemplateId))
                return null;

            if (communityStepsLookup.TryGetValue(communityActionTemplateId, out var communityStep))
                return communityStep.Website;

            return null;
        }

        /// <summary>
        /// Keeps the only community fields this lookup needs, so the full community templates are
        /// not held in memory.
        /// </summary>
        class CommunityActionVersionCategoryWebsite
        {
            public CommunityActionVersionCategoryWebsite(int version, string category, string website)
            {
                Version = version;
                Category = category;
                Website = website;
            }

            public int Version { get; set; }
            public string Category { get; set; }
            public string Website { get; set; }
        }
    }
}
