/*
 * Lists process template summaries read from the platform hub Git connection at a resolved ref,
 * filters them by an optional partial name, and returns one page. Files that fail to parse do not
 * fail the request. The exception carries both the templates that parsed and the per-file errors,
 * and each error becomes a placeholder summary flagged as errored. Each summary is then joined
 * with its newest published version from the version store before being sorted and paged. The
 * response reports the filtered count as the total and also the unfiltered count, which includes
 * error placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.TinyTypeConversion;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;
using ProcessTemplateIdentifier = Octopus.Core.Model.ProcessTemplates.ProcessTemplateIdentifier;
using ProcessTemplateSummary = Octopus.Core.Model.ProcessTemplates.ProcessTemplateSummary;
using ProcessTemplateVersion = Octopus.Core.Model.ProcessTemplates.ProcessTemplateVersion;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateSummariesRequestHandler : IHandleRequest<GetProcessTemplateSummariesRequest, GetProcessTemplateSummariesResponse>
    {
        readonly IReadOnlyGitDocumentQuery<ProcessTemplateSummary, ProcessTemplateIdentifier> processTemplateSummaryGitDocumentQuery;
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public GetProcessTemplateSummariesRequestHandler(IReadOnlyGitDocumentQuery<ProcessTemplateSummary, ProcessTemplateIdentifier> processTemplateSummaryGitDocumentQuery,
            IGitRefResolver gitRefResolver,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateSummaryGitDocumentQuery = processTemplateSummaryGitDocumentQuery;
            this.gitRefResolver = gitRefResolver;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }

        public async Task<GetProcessTemplateSummariesResponse> Handle(GetProcessTemplateSummariesRequest request, CancellationToken cancellationToken)
        {
            // The license check runs before any Git or store access.
            processTemplatesLicenseChecker.CheckProcessTemplates();
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            // 0 and 30 are passed to the request's pagination helper, and the resulting skip and
            // take are applied only after mapping and sorting.
            var (skip, take) = request.GetPaginationValues(0, 30);
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);

            // Records the bare file names of templates that failed to load, so
            // MapToSummaryResource can mark the matching resources as errored.
            var processTemplateErrorLookup = new Dictionary<string, bool>();

            IReadOnlyList<ProcessTemplateSummary> processTemplateSummaries;

            try
            {
                processTemplateSummaries = await processTemplateSummaryGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken);
            }
            catch (ProcessTemplateOclFileException<Model.ProcessTemplates.ProcessTemplateSummary> ex)
            {
                // ToList forces the lazy Select to run here, so the lookup is filled before it is
                // read. Dictionary.Add throws if two failing files share a bare name.
                var errorSummaries = ex.Exceptions
                    .Select(e =>
                    {
                        processTemplateErrorLookup.Add(e.FileInfo.BareName, true);

                        // Mapping failures can carry several messages. They are joined with
                        // newlines so that all of them reach the summary's error text.
                        var error = e.Exception is TinyTypeMappingException mappingException
                            ? string.Join('\n', mappingException.Messages)
                            : e.Exception.Message;
                        // The placeholder uses the file's bare name as both the slug and the
                        // display name, which is what lets the error lookup match it by Name
                        // later.
                        return new ProcessTemplateSummary(new ProcessTemplateIdentifier(gitRef, e.FileInfo.BareName),
                            e.FileInfo.BareName,
                            error);
                    }).ToList();

                // Templates that parsed come first and error placeholders after them, but this
                // order is replaced by the name sort in MapToSummaryResource.
                processTemplateSummaries = ex.ProcessTemplates
                    .Concat(errorSummaries)
                    .ToList();
            }

            var filteredProcessTemplateSummaries = FilterTemplates(processTemplateSummaries, request.PartialName);
            // The total counts every filtered summary, not just the page. For example, 45 matches
            // with skip 30 and take 30 give a total of 45 and a page of 15.
            var totalResults = filteredProcessTemplateSummaries.Count;

            // All filtered summaries are mapped, including the version lookup, before Skip and
            // Take. This way the page boundaries follow the final name order.
            var resources = (await MapToSummaryResource(filteredProcessTemplateSummaries, gitRef, processTemplateErrorLookup, cancellationToken))
                .Skip(skip)
                .Take(take)
                .ToArray();

            return new GetProcessTemplateSummariesResponse(resources,
                totalResults,
                take,
                totalNoOfProcessTemplates: processTemplateSummaries.Count);
        }

        /// <summary>
        /// With a non-empty partial name, this keeps the names that contain it, ignoring case, and
        /// sorts them by name. For example, "web" keeps "Deploy Web" and "WebHooks". A null or
        /// empty name returns the input list unchanged and unsorted.
        /// </summary>
        public static IReadOnlyList<ProcessTemplateSummary> FilterTemplates(IReadOnlyList<ProcessTemplateSummary> processTemplateSummaries, string? partialName)
        {
            if (!string.IsNullOrEmpty(partialName))
            {
                var filteredProcessTemplateSummaries = processTemplateSummaries
                    .Where(i => i.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(x => x.Name)
                    .ToArray();
                return filteredProcessTemplateSummaries;
            }

            return processTemplateSummaries;
        }

        async Task<IReadOnlyList<ProcessTemplateSummaryResource>> MapToSummaryResource(IReadOnlyList<ProcessTemplateSummary> filteredProcessTemplateSummaries,
            GitRef gitRef,
            IDictionary<string, bool> errorLookup,
            CancellationToken cancellationToken)
        {
            var slugs = filteredProcessTemplateSummaries.Select(fp => fp.Id.Slug);
            // For each slug, this fetches the version with the latest PublishedDate, restricted to
            // versions recorded against the same Git ref value. Templates with no published
            // version get no entry.
            var processTemplateVersions = await processTemplateVersionDocumentStore
                .Query()
                .Where(p => p.GitRef.Value == gitRef.Value && slugs.Contains(p.ProcessTemplate.Slug))
                .GroupBy(p => p.ProcessTemplate.Slug)
                .Select(g => g.OrderByDescending(p => p.PublishedDate).First())
                .ToListAsync(cancellationToken);

            var processTemplateSummaryResources = new List<ProcessTemplateSummaryResource>();
            foreach (var pt in filteredProcessTemplateSummaries)
            {
                var icon = pt.Icon == null ? null : new CalvaDor.MessageContracts.Features.Icons.IconResource(pt.Icon.Id, pt.Icon.Color);
                // A missing version leaves the version and published date of the resource null.
                var version = processTemplateVersions.FirstOrDefault(v => v.ProcessTemplate.Slug == pt.Id.Slug);
                var resource = new ProcessTemplateSummaryResource(
                    pt.Name,
                    pt.Id.GitRef,
                    pt.Id.Slug,
                    pt.Description,
                    icon,
                    version?.Version,
                    version?.PublishedDate,
                    errorLookup.ContainsKey(pt.Name)
                );
                processTemplateSummaryResources.Add(resource);
            }

            // The final name sort gives a stable order for the paging that the caller applies.
            return processTemplateSummaryResources.OrderBy(s => s.Name).ToList();
        }
    }
}
