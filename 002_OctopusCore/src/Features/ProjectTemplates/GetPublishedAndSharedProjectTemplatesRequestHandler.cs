/*
 * Returns a page of project templates that the request's space may use, with one summary per
 * template slug. First it queries share records for slugs shared to every space or to this space,
 * and an empty result ends the request early. Next it fetches the latest versions for those slugs
 * twice, with the two calls differing only in a boolean flag. It then merges them per slug,
 * filters by name if asked, sorts, and pages in memory.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTemplates;

public class GetPublishedAndSharedProjectTemplatesRequestHandler(
    ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
    IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore,
    IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore,
    ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    : IHandleRequest<GetPublishedAndSharedProjectTemplatesRequest, GetPublishedAndSharedProjectTemplatesResponse>
{
    public async Task<GetPublishedAndSharedProjectTemplatesResponse> Handle(GetPublishedAndSharedProjectTemplatesRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as a not-found entity rather than as a separate error,
        // before any license check or data access.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        var spaceId = request.SpaceId;
        // Skip and take are applied only at the very end, after merging, filtering and sorting in
        // memory, so every visible template is loaded whatever the page size.
        var (skip, take) = request.GetPaginationValues(0, 200);

        // The string argument is the stated reason for reading through the all-permissions view.
        // Which shares this space sees is decided only by the filter below.
        var shares = projectTemplateShareDocumentStore.AsUserWithAllPermissions("Project template consumers don't require PlatformHubView").Query();

        // Filter to share records that either:
        // - Have SharedToAllSpaces == true
        // - OR have a ProjectTemplateShareSpace with SpaceId matching the current space
        var visibleSlugs = shares
            .Where(pts => pts.SharedToAllSpaces || pts.Spaces.Any(s => s.SpaceId == spaceId))
            .Select(st => st.ProjectTemplateSlug);
        var slugs = await visibleSlugs.ToListAsync(cancellationToken);

        if (slugs.Count == 0)
        {
            // No visible slugs means no version lookups happen, and the response still echoes the
            // page size.
            return new GetPublishedAndSharedProjectTemplatesResponse([], 0, take);
        }

        // Get the latest versions with share=true and share=false
        var sharedVersions = await ProjectTemplateVersionExtensionMethods.GetLatestSharedVersions(projectTemplateVersionDocumentStore, slugs, cancellationToken, false);
        var privateVersions = await ProjectTemplateVersionExtensionMethods.GetLatestSharedVersions(projectTemplateVersionDocumentStore, slugs, cancellationToken, true);

        // ToDictionary throws on a repeated key, so each lookup must return at most one version
        // per slug.
        var sharedVersionsDictionary = sharedVersions.ToDictionary(v => v.ProjectTemplate.Slug.Value);
        var privateVersionsDictionary = privateVersions.ToDictionary(v => v.ProjectTemplate.Slug.Value);

        // Merge the two sets and deduplicate on slug
        var allSlugs = sharedVersionsDictionary.Keys.Union(privateVersionsDictionary.Keys)
            .Distinct();

        var allSummaries = new List<PublishedAndSharedProjectTemplateSummary>();
        foreach (var slug in allSlugs)
        {
            var sharedVersionForSlug = sharedVersionsDictionary.GetValueOrDefault(slug);
            // Every slug here is a key of at least one dictionary, so at least one of these two
            // lookups is non-null. This is what lets the null-forgiving pick below stand.
            var privateVersionForSlug = privateVersionsDictionary.GetValueOrDefault(slug);

            // If the slug exists in both, we want to prefer the shared version
            var versionForSlug = sharedVersionForSlug ?? privateVersionForSlug!;

            // A template without an icon gives a null icon resource instead of failing.
            var iconResource = versionForSlug.ProjectTemplate.Icon == null
                ? null
                : new IconResource(versionForSlug.ProjectTemplate.Icon.Id,
                    versionForSlug.ProjectTemplate.Icon.Color);

            // Name, description and icon come from the chosen version, but both version infos are
            // kept. A slug found only by the second lookup gets a null first info, and one found
            // by both gets two infos.
            var createSummary = PublishedAndSharedProjectTemplateSummary.Create(
                versionForSlug.ProjectTemplate.Slug,
                versionForSlug.ProjectTemplate.Name,
                versionForSlug.ProjectTemplate.Description,
                iconResource,
                sharedVersionForSlug != null
                    ? new PublishedAndSharedProjectTemplateVersionInfo(sharedVersionForSlug.Version, sharedVersionForSlug.PublishedDate)
                    : null,
                privateVersionForSlug != null
                    ? new PublishedAndSharedProjectTemplateVersionInfo(privateVersionForSlug.Version, privateVersionForSlug.PublishedDate)
                    : null);

            allSummaries.Add(createSummary);
        }

        // A null or whitespace PartialName disables filtering. Otherwise names match by
        // case-insensitive substring, so "web" keeps "My Web App".
        var filteredSummaries = string.IsNullOrWhiteSpace(request.PartialName)
            ? allSummaries
            : [.. allSummaries.Where(s => s.Name.IndexOf(request.PartialName, StringComparison.OrdinalIgnoreCase) >= 0)];

        // The total is counted after filtering but before paging. For example, 250 matches with
        // skip 200 and take 200 give 50 items and a total of 250.
        var totalResults = filteredSummaries.Count;

        // Sorting must come before Skip and Take so that pages follow name order rather than
        // dictionary enumeration order.
        var orderedSummaries = filteredSummaries
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(skip)
            .Take(take)
            .ToArray();

        return new GetPublishedAndSharedProjectTemplatesResponse(orderedSummaries, totalResults, take);
    }
}
