/*
 * Converts stored process template versions into other shapes and runs the common lookups over
 * them. ToProcessTemplate and ToProcessTemplateIdentifier rebuild a ProcessTemplate from a
 * version's snapshot, keyed by its git commit and slug. The two query helpers return the most
 * recently published version for each slug, optionally filtered by prerelease state.
 * MapToActionTemplateSearchResources turns versions into action-template search results, and
 * GetProcessTemplateLinks supplies the logo link for each result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables.Special;
using Octopus.Versioning.Semver;

namespace Octopus.Core.Model.ProcessTemplates
{
    public static class ProcessTemplateVersionExtensionMethods
    {
        public static ProcessTemplate ToProcessTemplate(this ProcessTemplateVersion processTemplateVersion)
        {
            var processTemplate = new ProcessTemplate(
                processTemplateVersion.ToProcessTemplateIdentifier(),
                processTemplateVersion.ProcessTemplate.Name,
                processTemplateVersion.ProcessTemplate.Slug,
                processTemplateVersion.ProcessTemplate.Description);
            // Steps and parameters are copied from the snapshot after construction because the
            // ProcessTemplate constructor takes only the identity and text fields.
            processTemplate.AddSteps(processTemplateVersion.ProcessTemplate.Steps);
            processTemplate.AddParameters(processTemplateVersion.ProcessTemplate.Parameters);
            // With no snapshot icon the icon change is skipped. When an icon is present, its Id
            // and Color are asserted non-null.
            if (processTemplateVersion.ProcessTemplate.Icon != null)
            {
                processTemplate.ChangeIcon(
                    processTemplateVersion.ProcessTemplate.Icon.Id!,
                    processTemplateVersion.ProcessTemplate.Icon.Color!);
            }

            return processTemplate;
        }

        public static ProcessTemplateIdentifier ToProcessTemplateIdentifier(this ProcessTemplateVersion processTemplateVersion)
        {
            return new(
                processTemplateVersion.GitCommit, 
                processTemplateVersion.ProcessTemplate.Slug);
        }
        
        public static async Task<List<ProcessTemplateVersion>> GetLatestSharedVersions(this IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> documentStore, List<string> sharedTemplateSlugs, CancellationToken cancellationToken, bool? preRelease = null)
        {
            // The query runs with elevated permissions, and the reason is passed as a string. A
            // null preRelease keeps both prerelease and stable versions. Rows are grouped by slug,
            // and each group yields only its version with the latest PublishedDate. For example,
            // if slug "a" has 1.0 and a later-published 1.1, only 1.1 is returned. Slugs with no
            // match produce no entry, and WhereNotNull drops any null group results.
            return (await documentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
                .Query()
                .Where(pt => (preRelease == null || pt.IsPreRelease == preRelease) && sharedTemplateSlugs.Contains(pt.ProcessTemplate.Slug))
                .OrderBy(pt => pt.ProcessTemplate.Slug)
                .GroupBy(pt => pt.ProcessTemplate.Slug)
                .Select(g => g.OrderByDescending(x => x.PublishedDate).FirstOrDefault())
                .ToListAsync(cancellationToken)).WhereNotNull().ToList();
        }

        public static async Task<List<ProcessTemplateVersion>> GetAllPublishedProcessTemplatesForPlatformHub(this IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> documentStore, CancellationToken cancellationToken, bool? preRelease = null)
        {
            // Same latest-per-slug selection as above, but over every slug and under the caller's
            // own permissions.
            return (await documentStore
                .Query()
                .Where(pt => preRelease == null || pt.IsPreRelease == preRelease)
                .OrderBy(pt => pt.ProcessTemplate.Slug)
                .GroupBy(pt => pt.ProcessTemplate.Slug)
                .Select(g => g.OrderByDescending(x => x.PublishedDate).FirstOrDefault())
                .ToListAsync(cancellationToken)).WhereNotNull().ToList();
        }

        public static List<ActionTemplateSearchResource> MapToActionTemplateSearchResources(this ProcessTemplateVersion[] processTemplateVersions, SpaceId spaceId)
        {
            // Every result is marked installed and not built-in. The slug doubles as the Id, step
            // names become the Features list, and the output is sorted by template name.
            return processTemplateVersions.Select(version => new ActionTemplateSearchResource
            {
                Id = version.ProcessTemplate.Slug,
                Type = SpecialVariables.Action.ProcessTemplate.ActionTypeName,
                Name = version.ProcessTemplate.Name,
                Version = version.Version,
                Description = version.ProcessTemplate.Description,
                Features = version.ProcessTemplate.Steps.Select(s => s.Name).ToList(),
                IsInstalled = true,
                IsBuiltIn = false,
                Categories = [ActionTemplateActionHandlerCategories.ProcessTemplateActionHandlerCategory.Id],
                Prerelease = version.IsPreRelease,
                Links = GetProcessTemplateLinks(version, spaceId)
            }).OrderBy(pt => pt.Name).ToList();
        }


        static LinkCollection GetProcessTemplateLinks(ProcessTemplateVersion version, SpaceId? spaceId)
        {
            //prefix = "/bff/icons/{layer-group}?color=#5dbc6b" (where `layer-group` and `#5dbc6b` are example values for icon and color, should be url encoded)
            //space =  $"/api/spaces/{spaceId}/processtemplates/{version.ProcessTemplate.Slug}/{major}.X/icon"
            //prerelease = $"/api/spaces/{spaceId}/processtemplates/{version.ProcessTemplate.Slug}/prerelease/icon"
            if (spaceId == null)
            {
                // With no space the logo comes from the icon route, which falls back to
                // "layer-group" and "#1F303F" when the snapshot has no icon or lacks either value.
                var icon = version.ProcessTemplate.Icon?.Id ?? "layer-group";
                var color = version.ProcessTemplate.Icon?.Color ?? "#1F303F";
                // The color is escaped because "#" would otherwise start a URL fragment, so
                // "#1F303F" becomes "%231F303F".
                var escapedColor = Uri.EscapeDataString(color);
                var prefix = $"/bff/icons/{icon}?color={escapedColor}";
                return new LinkCollection().Add("Logo", prefix);
            }

            if (version.IsPreRelease)
                return new LinkCollection().Add("Logo", $"/api/spaces/{spaceId}/processtemplates/{version.ProcessTemplate.Slug}/prerelease/icon");

            // Stable versions link through their major-version mask, so version "2.3.1" gives
            // ".../2.X/icon". SemanticVersion must be able to parse Version here.
            var semver = new SemanticVersion(version.Version);
            var major = $"{semver.Major}.X";
            return new LinkCollection().Add("Logo", $"/api/spaces/{spaceId}/processtemplates/{version.ProcessTemplate.Slug}/{major}/icon");
        }
    }
}
