/*
 * Answers a search for system action templates by delegating to the general action template
 * search. When the request asks for it, published process templates are added and shown as action
 * templates. They are fetched only if the license allows, combining latest stable and pre-release
 * published versions, and are then mapped to search resources; otherwise an empty list is passed
 * on. Tracing activities record the search type, the include flag, the number of versions found
 * and a license refusal.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

public class SearchSystemActionTemplatesRequestV2Handler(
    SearchActionTemplatesRequestV2Handler searchActionTemplatesRequestV2Handler,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
    IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore)
    : IHandleRequest<SearchSystemActionTemplatesRequestV2, SearchActionTemplatesResponseV2>
{
    public async Task<SearchActionTemplatesResponseV2> Handle(SearchSystemActionTemplatesRequestV2 request,
        CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity("SearchSystemActionTemplatesRequestV2Handler.Handle", ActivityKind.Internal);
        activity?.SetTag("octopus.parameter.type", request.Type);
        activity?.SetTag("octopus.parameter.include_process_templates", request.IncludeProcessTemplates);

        // The empty collection expression means the shared search receives an empty list rather
        // than null when process templates are not requested.
        var processTemplates = request.IncludeProcessTemplates
            ? await GetAllPublishedProcessTemplates(cancellationToken)
            : [];

        // The second argument is null, so the shared search runs without that input. This
        // handler's activity is passed along so the shared search can use it.
        return await searchActionTemplatesRequestV2Handler.SearchActionTemplates(
            request.Type, null, processTemplates, activity, cancellationToken);
    }

    private async Task<List<ActionTemplateSearchResource>> GetAllPublishedProcessTemplates(
        CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity("GetAllPublishedProcessTemplates", ActivityKind.Internal);

        // Without the license, the search still runs but with no process templates, and the
        // activity records why.
        if (!processTemplatesLicenseChecker.CanUseProcessTemplates())
        {
            activity?.SetTag("octopus.result", "Process templates not available in license");
            return new List<ActionTemplateSearchResource>();
        }

        // Two queries run, one with preRelease false and one with preRelease null. Concat joins
        // their results as they are, so a version returned by both queries appears in both
        // positions.
        var latestStableVersions =
            await processTemplateVersionDocumentStore.GetAllPublishedProcessTemplatesForPlatformHub(
                cancellationToken, preRelease: false);
        var prereleaseVersions = await processTemplateVersionDocumentStore.GetAllPublishedProcessTemplatesForPlatformHub(
            cancellationToken, preRelease: null);
        var allVersions =  latestStableVersions.Concat(prereleaseVersions).ToArray();

        activity?.SetTag("octopus.result.count", allVersions.Length);

        // Returns early with an empty list when neither query found any version.
        if (allVersions.Length == 0)
            return new List<ActionTemplateSearchResource>();

        // Process templates maintain their current version by replacing the steps.
        // Each published version needs to be mapped to a ActionTemplateSearchResource which appears as an ActionTemplate. 
        return allVersions.MapToActionTemplateSearchResources(null);
    }
}
