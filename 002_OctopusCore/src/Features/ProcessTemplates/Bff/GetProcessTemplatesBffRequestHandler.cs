/*
 * Lists the process templates at a Git reference for a fixed Platform Hub connection as a paged,
 * name-sorted set of summaries, each with its latest version and publish date. Handle checks the
 * toggle and license, resolves the ref and queries all templates. When some OCL files fail to
 * parse, the templates that did parse are kept and each failed file becomes a placeholder whose
 * description holds the error. The list is then filtered by partial name, mapped to summaries and
 * paged, and errorLookup lets MapToSummaries flag the failed entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff;
using ProcessTemplateSummary = Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts.ProcessTemplateSummary;

public class GetProcessTemplatesBffRequestHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
    IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateGitDocumentQuery,
    IGitRefResolver gitRefResolver,
    IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
    ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    : IHandleRequest<GetProcessTemplatesBffRequest, GetProcessTemplatesBffResponse>
{
    public async Task<GetProcessTemplatesBffResponse> Handle(GetProcessTemplatesBffRequest request, CancellationToken cancellationToken)
    {
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        processTemplatesLicenseChecker.CheckProcessTemplates();

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        IReadOnlyList<ProcessTemplate> processTemplates;
        // Example: with skip 30, take 30 and 75 templates left after filtering, the response
        // carries summaries 31 to 60 and totalResults 75, while totalCount is the unfiltered
        // count.
        var (skip, take) = request.GetPaginationValues(0, 30);

        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

        var errorLookup = new Dictionary<string, bool>();
        try
        {
            processTemplates = await processTemplateGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken);
        }
        catch (ProcessTemplateOclFileException oclFileException)
        {
            // The Select lambda fills errorLookup as a side effect, so the lookup is populated
            // only when ToList enumerates it. That happens before MapToSummaries reads it.
            var templateErrors = oclFileException.Exceptions.Select(e =>
            {
                errorLookup.Add(e.FileInfo.BareName, true);
                // A TinyTypeMappingException can carry several messages, which are joined one per
                // line. Any other exception contributes just its Message.
                var description = e.Exception is TinyTypeMappingException tinyTypeMappingException
                    ? string.Join('\n', tinyTypeMappingException.Messages)
                    : e.Exception.Message;

                // The file's bare name fills the identifier and the next two arguments. It is the
                // same key that was just stored in errorLookup.
                return new ProcessTemplate(new ProcessTemplateIdentifier(gitRef, e.FileInfo.BareName),
                    e.FileInfo.BareName,
                    e.FileInfo.BareName,
                    description);
            }).ToList();

            processTemplates = oclFileException.ProcessTemplates
                .Concat(templateErrors)
                .ToList();
        }

        var filteredProcessTemplates = FilterTemplates(processTemplates, request.PartialName);

        var totalResults = filteredProcessTemplates.Count;

        // Paging is applied after mapping because MapToSummaries does the final sort by name.
        // Versions are therefore looked up for every filtered template, not only for the returned
        // page.
        var items = (await MapToSummaries(filteredProcessTemplates, gitRef, errorLookup, cancellationToken))
            .Skip(skip)
            .Take(take)
            .ToArray();

        var totalCount = processTemplates.Count;
        return new GetProcessTemplatesBffResponse(items, totalResults, take, totalCount);
    }

    public static IReadOnlyList<ProcessTemplate> FilterTemplates(IReadOnlyList<ProcessTemplate> processTemplates, string? partialName)
    {
        // A null or empty partialName returns the input list unchanged and unsorted. Otherwise the
        // match is a case-insensitive substring test, so "dep" matches "Deploy App", and the
        // matches are ordered by name.
        if (!String.IsNullOrEmpty(partialName))
        {
            var filtered = processTemplates
                .Where(i => i.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(x => x.Name)
                .ToArray();
            return filtered;
        }

        return processTemplates;
    }

    async Task<IReadOnlyList<ProcessTemplateSummary>> MapToSummaries(
        IReadOnlyList<ProcessTemplate> filteredProcessTemplates,
        GitRef gitRef,
        IDictionary<string, bool> errorLookup,
        CancellationToken cancellationToken)
    {
        var slugs = filteredProcessTemplates.Select(fp => fp.Slug);

        // A single query fetches the version with the latest PublishedDate for each filtered slug
        // at the same ref value. For example, two versions of one slug yield only the later one.
        var versions = await processTemplateVersionDocumentStore
            .Query()
            .Where(p => p.GitRef.Value == gitRef.Value && slugs.Contains(p.ProcessTemplate.Slug))
            .GroupBy(p => p.ProcessTemplate.Slug)
            .Select(g => g.OrderByDescending(p => p.PublishedDate).First())
            .ToListAsync(cancellationToken);

        var summaries = new List<ProcessTemplateSummary>();

        foreach (var processTemplate in filteredProcessTemplates)
        {
            var icon = processTemplate.Icon == null
                ? null
                : new IconResource(processTemplate.Icon.Id, processTemplate.Icon.Color);

            // A template with no stored version at this ref gets a null Version and PublishedDate
            // in its summary.
            var latestVersionOfProcessTemplate = versions.FirstOrDefault(v => v.ProcessTemplate.Slug == processTemplate.Slug);

            // The last argument flags any template whose Name is a key in errorLookup.
            summaries.Add(
                new(processTemplate.Name,
                    processTemplate.Id.GitRef,
                    processTemplate.Slug,
                    processTemplate.Description,
                    icon,
                    latestVersionOfProcessTemplate?.Version,
                    latestVersionOfProcessTemplate?.PublishedDate,
                    errorLookup.ContainsKey(processTemplate.Name)));
        }

        return summaries.OrderBy(s => s.Name).ToList();
    }
}
