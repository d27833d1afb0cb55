/*
 * Builds the onboarding data for the projects page. It always counts the projects, and only when
 * the onboarding setting is on does it check whether any deployment or runbook run exists. When
 * neither exists and there is exactly one project, it loads that project and returns its name,
 * slug and a logo link so the page can offer to continue with it.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Onboarding.Bff.MessageContracts;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Onboarding.Bff
{
    public class GetProjectsOnboardingBffRequestHandler : IHandleRequest<GetProjectsOnboardingBffRequest, GetProjectsOnboardingBffResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
        readonly IReadOnlyDocumentStore<FeaturesConfiguration, string> featuresConfigurationStore;

        public GetProjectsOnboardingBffRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
            IReadOnlyDocumentStore<FeaturesConfiguration, string> featuresConfigurationStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentStore = deploymentStore;
            this.runbookRunStore = runbookRunStore;
            this.featuresConfigurationStore = featuresConfigurationStore;
        }

        public async Task<GetProjectsOnboardingBffResponse> Handle(GetProjectsOnboardingBffRequest bffRequest, CancellationToken cancellationToken)
        {
            // The total is computed first because it goes into the response on both return paths.
            var totalProjectsInSpace = await projectDocumentStore
                .ApplyChecksToResultsOnly()
                .Query()
                .CountAsync(cancellationToken);

            // The features configuration is a single document read by its fixed id; when
            // projects-page onboarding is off, the handler returns with only the count and skips
            // the deployment and run queries.
            var featuresConfiguration = await featuresConfigurationStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);
            if (!featuresConfiguration.IsProjectsPageOnboardingEnabled)
                return new GetProjectsOnboardingBffResponse(totalProjectsInSpace);

            var hasDeployments = await deploymentStore
                .ApplyChecksToResultsOnly()
                .Query()
                .AnyAsync(cancellationToken);

            var hasRunbookRuns = await runbookRunStore
                .ApplyChecksToResultsOnly()
                .Query()
                .AnyAsync(cancellationToken);

            // Example: no deployments, no runbook runs and a count of 1 loads that project; a
            // count of 0 or 2, or any deployment, leaves firstProject null and
            // ContinueFirstProject unset.
            var shouldLoadFirstProject = !hasDeployments && !hasRunbookRuns && totalProjectsInSpace == 1;
            
            // FirstAsync is reached only when the count was exactly one.
            var firstProject = shouldLoadFirstProject ? await projectDocumentStore
                .ApplyChecksToResultsOnly()
                .Query()
                .FirstAsync(cancellationToken) : null;

            var logoUrl = TryGetLogoUrl(firstProject);

            return new GetProjectsOnboardingBffResponse(totalProjectsInSpace)
            {

                ContinueFirstProject = firstProject?.Map(p => new ContinueFirstProjectForOnboardingResource(p.Name, p.Slug, logoUrl))
            };
        }

        /// <summary>
        /// Returns null when there is no project; otherwise it resolves the space-scoped logo route
        /// and passes a key made by CacheBuster from the project as the c value.
        /// </summary>
        Href? TryGetLogoUrl(Project? project)
        {
            if (project == null) return null;
            
            var projectId = project.Id.ToProjectId();
            // Git-stored projects use the path-or-template form with no Git ref, and other
            // projects use the plain project path.
            var projectPathOrTemplate = project.PersistenceSettings is GitPersistenceSettings
                ? (projectId, (GitRef?)null).ToProjectPathOrTemplate()
                : projectId.ToProjectPath();

            return (Href)UrlTemplate.Resolve
                (Route.Api.ForSpace(project.SpaceId)
                    .ForProject(projectPathOrTemplate)
                    .Logo, new { c = CacheBuster.MakeKey(project) }, false);
        }
    }
}
