/*
 * Builds the list of process template summaries a space may use, but only while the blueprints
 * toggle is on. Handle loads the share records that reach the space, picks the most recently
 * published version of each shared template, and separately collects the slugs whose versions are
 * all pre-release. MapProcessTemplateToSummaryResource then joins these three results by slug into
 * summary resources. Share records must be read first, because both version queries filter on
 * their slugs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateSummariesBffRequestHandler(
    IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
    BlueprintsFeatureToggle blueprintsFeatureToggle,
    IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore) :
    IHandleRequest<GetProcessTemplateSummariesBffRequest, GetProcessTemplateSummariesBffResponse>
{
    public async Task<GetProcessTemplateSummariesBffResponse> Handle(GetProcessTemplateSummariesBffRequest request, CancellationToken cancellationToken)
    {
        // When the toggle is off the request fails as not found, so the feature looks absent
        // rather than forbidden.
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }
        
        // A share counts if it targets every space or lists the requested space. Reads run with
        // all permissions, so the caller needs no platform hub view right.
        var sharedTemplates = await processTemplateShareDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            .Where(st => st.SharedToAllSpaces || st.Spaces.Any(s => s.SpaceId == request.SpaceId))
            .ToListAsync(cancellationToken);

        // Returning here skips both version queries when nothing is shared.
        if (sharedTemplates.Count == 0)
        {
            return new GetProcessTemplateSummariesBffResponse([]);
        }

        // Keeps one version per slug: within each slug group the latest PublishedDate wins, so
        // versions published on day 1 and day 5 yield the day 5 one, even if it is a pre-release.
        var processTemplateVersions = await processTemplateVersionDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            .Where(pt => sharedTemplates.Select(st => st.ProcessTemplateSlug).Contains(pt.ProcessTemplate.Slug))
            .OrderBy(v => v.ProcessTemplate.Slug)
            .GroupBy(v => v.ProcessTemplate.Slug)
            .Select(g => g.OrderByDescending(v => v.PublishedDate).First())
            .ToListAsync(cancellationToken);

        var processTemplates = processTemplateVersions.Select(v => v.ToProcessTemplate()).ToList();
        
        // A slug lands here only if every version in its group is pre-release; one released
        // version removes it.
        var templatesWithOnlyPreReleaseVersions = await processTemplateVersionDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView")
            .Query()
            // Only process templates that have been shared with the space
            .Where(pt => sharedTemplates.Select(st => st.ProcessTemplateSlug).Contains(pt.ProcessTemplate.Slug))
            // Only process templates that have all pre-release versions
            .GroupBy(v => v.ProcessTemplate.Slug)
            .Where(g => g.All(v => v.IsPreRelease))
            .Select(g => g.Key)
            .ToListAsync(cancellationToken);
        
        var mappedResources = MapProcessTemplateToSummaryResource(processTemplates.ToArray(), sharedTemplates, templatesWithOnlyPreReleaseVersions, request.SpaceId);

        return new GetProcessTemplateSummariesBffResponse(mappedResources);
    }
    /// <summary>
    /// Returns one summary per template in input order; templatesWithOnlyPreRelease only sets a
    /// flag, and spaceId is not read in the body.
    /// </summary>
    public ProcessTemplateListSummaryResource[] MapProcessTemplateToSummaryResource(ProcessTemplate[] processTemplates, List<ProcessTemplateShare> processTemplateShareRecords, List<string> templatesWithOnlyPreRelease, SpaceId spaceId)
    {
        if (!processTemplates.Any())
        {
            return [];
        }
        
        var resources = new List<ProcessTemplateListSummaryResource>();

        foreach (var processTemplate in processTemplates)
        {
            // SingleOrDefault also throws when two share records carry the same slug, such as one
            // shared to all spaces and one naming this space.
            var processTemplateShareRecord = processTemplateShareRecords.SingleOrDefault(r => r.ProcessTemplateSlug == processTemplate.Slug);

            if (processTemplateShareRecord == null)
            {
                throw new InvalidOperationException("A process template was found without a corresponding share record");
            }

            var icon = processTemplate.Icon == null
                ? null
                : new CalvaDor.MessageContracts.Features.Icons.IconResource(processTemplate.Icon.Id, processTemplate.Icon.Color);

            var containsOnlyPreReleaseVersions = templatesWithOnlyPreRelease.Contains(processTemplate.Slug);
            
            var resource = new ProcessTemplateListSummaryResource(processTemplate.Name, processTemplate.Slug,
                processTemplate.Description, icon, containsOnlyPreReleaseVersions);
            resources.Add(resource);
        }
        
        return resources.ToArray();
    }
}
