/*
 * Lists project templates read from Git on the Platform Hub connection. Each entry carries the
 * latest version published from the resolved ref and the projects, across all spaces, that were
 * created from that template. Handle checks the toggle and license, resolves the ref, reads every
 * template at that ref and filters them by partial name. MapToSummaries then builds a summary for
 * each filtered template before the page is cut. It loads versions and projects once, and then,
 * for each template, it looks up spaces and builds usage entries from lookups keyed by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources.Projects;
using Octopus.Core.Resources.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class GetProjectTemplatesRequestHandler : IHandleRequest<GetProjectTemplatesRequest, GetProjectTemplatesResponse>
    {
        private readonly IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateGitDocumentQuery;
        private readonly IGitRefResolver gitReferenceResolver;
        private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        private readonly ICreateProjectResourceFromProject projectResourceCreator;
        private readonly ICreateSpaceResourceFromSpace spaceResourceCreator;
        private readonly IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public GetProjectTemplatesRequestHandler(
            IReadOnlyGitDocumentQuery<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateGitDocumentQuery,
            IGitRefResolver gitReferenceResolver,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            ICreateProjectResourceFromProject projectResourceCreator,
            ICreateSpaceResourceFromSpace spaceResourceCreator,
            IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Space, string> spaceDocumentStore,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplateGitDocumentQuery = projectTemplateGitDocumentQuery;
            this.gitReferenceResolver = gitReferenceResolver;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectResourceCreator = projectResourceCreator;
            this.spaceResourceCreator = spaceResourceCreator;
            this.projectTemplateVersionDocumentStore = projectTemplateVersionDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        public async Task<GetProjectTemplatesResponse> Handle(GetProjectTemplatesRequest request, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new Core.Model.Exceptions.EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            projectTemplatesLicenseChecker.CheckProjectTemplates();

            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            // Skip and take come from the request's pagination values, with 0 and 30 passed to
            // GetPaginationValues. Take is also echoed back in the response.
            var (skip, take) = request.GetPaginationValues(0, 30);
            // A ref that cannot be resolved stops the request with a domain error before any
            // template is read.
            var gitRef = await gitReferenceResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken)
                ?? throw new Core.Model.Exceptions.DomainException("Cannot get project templates without a Git reference");

            var allProjectTemplates = await projectTemplateGitDocumentQuery.QueryAsync(platformHubConnectionId, gitRef, cancellationToken);

            var filteredProjectTemplates = FilterTemplates(allProjectTemplates, request.PartialName);

            // Two totals are kept: the count of all templates at the ref before the name filter,
            // and the count after it, which is the set the page is cut from. For example, 12
            // templates of which 4 match the name give totals of 12 and 4.
            var totalNoOfTemplates = allProjectTemplates.Count;
            var totalResults = filteredProjectTemplates.Count;

            return new GetProjectTemplatesResponse(
                (await MapToSummaries(filteredProjectTemplates, gitRef, cancellationToken)).Skip(skip).Take(take).ToArray(),
                totalResults,
                take,
                totalNoOfTemplates);
        }

        /// <summary>
        /// With a null or empty filter the input list comes back unchanged and in its original
        /// order. Otherwise it keeps templates whose name contains the text, ignoring case, sorted
        /// by name; for example, "web" matches both "Web API" and "Legacy website".
        /// </summary>
        public static IReadOnlyList<ProjectTemplate> FilterTemplates(IReadOnlyList<ProjectTemplate> projectTemplates, string? partialName)
        {
            if (string.IsNullOrEmpty(partialName))
            {
                return projectTemplates;
            }

            var result = projectTemplates.Where(i => i.Name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0)
                                         .OrderBy(x => x.Name)
                                         .ToArray();

            return result;
        }

        async Task<IReadOnlyList<ProjectTemplateSummary>> MapToSummaries(IReadOnlyList<ProjectTemplate> projectTemplates,
                                                                         CalvaDor.MessageContracts.Git.GitRef gitRef,
                                                                         CancellationToken cancellationToken)
        {
            // These slug strings restrict the version query to the templates being summarised.
            var slugs = projectTemplates.Select(pt => pt.Slug);

            // Keeps versions published from this exact ref for the listed slugs, groups them by
            // slug and takes the one with the latest PublishedDate. Each slug therefore
            // contributes at most one version, and templates with none get null version fields.
            var projectTemplateVersions = await projectTemplateVersionDocumentStore.Query()
                                                                                   .Where(v => v.GitRef.Value == gitRef.Value && slugs.Contains(v.ProjectTemplate.Slug.Value))
                                                                                   .GroupBy(v => v.ProjectTemplate.Slug.Value)
                                                                                   .Select(g => g.OrderByDescending(v => v.PublishedDate).First())
                                                                                   .ToListAsync(cancellationToken);

            // Projects in every space partition are loaded once per call, with all permissions and
            // the full table cache. The loop for each template then filters this list in memory.
            var allProjects = await projectDocumentStore.ForAllSpacePartitions().AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);

            var summaries = new List<ProjectTemplateSummary>();

            foreach (var projectTemplate in projectTemplates)
            {
                // A template with no icon gets a null icon resource.
                CalvaDor.MessageContracts.Features.Icons.IconResource? iconResource =
                    projectTemplate.Icon != null ? new CalvaDor.MessageContracts.Features.Icons.IconResource(projectTemplate.Icon.Id, projectTemplate.Icon.Color) : null;

                var projectTemplateVersion = projectTemplateVersions.FirstOrDefault(v => v.ProjectTemplate.Slug.Value == projectTemplate.Slug);

                // A project counts as using the template when its template details are present and
                // their slug, as a string, equals the template's slug.
                var usingProjects = allProjects.Where(p => p.ProjectTemplateDetails != null && p.ProjectTemplateDetails.Slug!.ToString() == projectTemplate.Slug).ToArray();

                var projectResources = await projectResourceCreator.CreateMany(usingProjects, cancellationToken);

                // ToDictionary throws if two created resources share an Id, and the space lookup
                // below follows the same rule.
                var usingProjectResourcesLookup = projectResources.ToDictionary(pr => pr.Id, pr => pr);
                // Space ids are passed through WhereNotNullOrWhiteSpace and Distinct, so a space
                // shared by several using projects is requested once for each template.
                var spaceIds = usingProjects.Select(p => p.SpaceId!.ToString()!).WhereNotNullOrWhiteSpace().Distinct().ToArray();

                var spaces = await spaceDocumentStore.AsUserWithAllPermissions().WithFullTableCache().TryGetManyAsync(spaceIds, cancellationToken);
                var spaceResources = await spaceResourceCreator.CreateMany(spaces, cancellationToken);
                var usingSpaceResourcesLookup = spaceResources.ToDictionary(sr => sr.Id, sr => sr);

                var projectsWithDetails = usingProjects.Where(p => p.ProjectTemplateDetails != null && p.ProjectTemplateDetails.Slug!.ToString() == projectTemplate.Slug);
                // A using project is listed only when its space id is not blank and both its space
                // resource and its project resource were produced. For example, a project whose
                // space id has no entry in the space lookup is left out of the usage list.
                var validProjectsWithDetails = projectsWithDetails
                    .Where(p => !string.IsNullOrWhiteSpace(p.SpaceId!.ToString())
                                && usingSpaceResourcesLookup.ContainsKey(p.SpaceId.ToString()!)
                                && usingProjectResourcesLookup.ContainsKey(p.Id));

                var usedByDetails = validProjectsWithDetails.Select(p => new ProjectTemplateUsage(usingSpaceResourcesLookup[p.SpaceId!.ToString()!], usingProjectResourcesLookup[p.Id]))
                                                            .ToArray();

                // The ref is reported in canonical form. The version and published date are null
                // when no version was found for this template at this ref.
                summaries.Add(new ProjectTemplateSummary(
                                  projectTemplate.Name,
                                  gitRef.ToCanonicalName(),
                                  projectTemplate.Slug.ToProjectTemplateSlug(),
                                  projectTemplate.Description,
                                  iconResource,
                                  projectTemplateVersion?.Version,
                                  projectTemplateVersion?.PublishedDate,
                                  usedByDetails));
            }

            // Summaries are sorted by name here whether or not FilterTemplates already sorted
            // them.
            return summaries.OrderBy(s => s.Name).ToList();
        }
    }
}
