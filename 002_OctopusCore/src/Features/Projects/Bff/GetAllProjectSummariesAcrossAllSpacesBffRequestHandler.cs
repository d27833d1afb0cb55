/*
 * Builds a name-sorted list of project summaries drawn from every space partition. When the
 * request carries ids, only those projects are fetched and every filter is ignored. Otherwise a
 * store query is narrowed by name, project group, space and environment filters, each applied only
 * when its request value is non-empty. Environment filters work by loading lifecycles, picking the
 * matching lifecycle ids in memory and keeping the projects that use them. Each remaining project
 * is then mapped to a summary that carries its API logo route.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff
{
    /// <summary>
    /// Environment and lifecycle lookups go through AsUserWithAllPermissions, while the project
    /// store is queried as given.
    /// </summary>
    public class GetAllProjectSummariesAcrossAllSpacesBffRequestHandler(
        IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
        : IHandleRequest<GetAllProjectSummariesAcrossAllSpacesBffRequest,
            GetAllProjectSummariesAcrossAllSpacesBffResponse>
    {
        public async Task<GetAllProjectSummariesAcrossAllSpacesBffResponse> Handle(GetAllProjectSummariesAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
        {
            IQueryable<Project> query;

            // An empty id collection counts as no ids, so the request falls through to the
            // filtered query.
            if (request.Ids != null && request.Ids.Any())
            {
                var existingProjects = await projectDocumentStore.ForAllSpacePartitions().TryGetManyAsync(request.Ids, cancellationToken);
                // The fetched projects are wrapped with AsQueryable so both branches share the
                // same query variable and final materialisation.
                query = existingProjects.AsQueryable();
            }
            else
            {
                query = projectDocumentStore.ForAllSpacePartitions().Query();
                if (!string.IsNullOrEmpty(request.FilterByName))
                {
                    // Substring match on the name, not an exact match.
                    query = query.Where(p => p.Name.Contains(request.FilterByName));
                }

                if (!string.IsNullOrEmpty(request.FilterByProjectGroup))
                {
                    query = query.Where(p => p.ProjectGroupId == request.FilterByProjectGroup);
                }

                if (!string.IsNullOrEmpty(request.FilterByExcludedProjectGroup))
                {
                    query = query.Where(p => p.ProjectGroupId != request.FilterByExcludedProjectGroup);
                }

                if (!string.IsNullOrEmpty(request.FilterBySpace))
                {
                    // The request value is converted with ToSpaceId before it is compared with the
                    // stored space id.
                    query = query.Where(p => p.SpaceId == request.FilterBySpace.ToSpaceId());
                }

                if (!string.IsNullOrEmpty(request.FilterByExcludedSpace))
                {
                    query = query.Where(p => p.SpaceId != request.FilterByExcludedSpace.ToSpaceId());
                }

                if (!string.IsNullOrEmpty(request.FilterByEnvironment))
                {
                    // The typed id is used to match phase targets, while GetAsync receives the raw
                    // request string.
                    var environmentId = request.FilterByEnvironment.ToDeploymentEnvironmentId();
                    var environment =
                        await deploymentEnvironmentDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions().GetAsync(request.FilterByEnvironment, cancellationToken);
                    // Only lifecycles in the environment's space are loaded. They are then
                    // filtered in memory: a lifecycle qualifies if it has no phases, or if any
                    // phase lists the environment as an automatic or optional target. For example,
                    // a phaseless lifecycle in that space qualifies, but one whose phases target
                    // other environments does not.
                    var lifecycleIds = (await lifecycleDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions()
                            .Query()
                            .Where(l => l.SpaceId == environment.SpaceId)
                            .ToListAsync(cancellationToken))
                        .Where(lifecycle =>
                            lifecycle.Phases.Count == 0 ||
                            lifecycle.Phases.Any(phase =>
                                phase.AutomaticDeploymentTargets.Contains(environmentId) ||
                                phase.OptionalDeploymentTargets.Contains(environmentId)))
                        .Select(lifecycle => lifecycle.Id);
                    
                    // lifecycleIds is a deferred in-memory sequence, so it is evaluated when the
                    // project query runs.
                    query = query.Where(project => lifecycleIds.Contains(project.LifecycleId));
                }
                
                if (!string.IsNullOrEmpty(request.FilterByExcludedEnvironment))
                {
                    var environmentId = request.FilterByExcludedEnvironment.ToDeploymentEnvironmentId();
                    var environment =
                        await deploymentEnvironmentDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions().GetAsync(request.FilterByExcludedEnvironment, cancellationToken);
                    // Lifecycles from every space are loaded here. A lifecycle is kept unless it
                    // is phaseless in the environment's space or has a phase that targets the
                    // environment. A phaseless lifecycle in another space is therefore kept.
                    var lifecycleIds = (await lifecycleDocumentStore.AsUserWithAllPermissions().ForAllSpacePartitions()
                            .Query()
                            .ToListAsync(cancellationToken))
                        .Where(lifecycle =>
                            !((environment.SpaceId == lifecycle.SpaceId && lifecycle.Phases.Count == 0) ||
                              lifecycle.Phases.Any(phase =>
                                phase.AutomaticDeploymentTargets.Contains(environmentId) ||
                                phase.OptionalDeploymentTargets.Contains(environmentId))))
                        .Select(lifecycle => lifecycle.Id);
                    
                    query = query.Where(project => lifecycleIds.Contains(project.LifecycleId));
                }
            }

            // All collected filters run here, in one synchronous materialisation.
            var list = query.ToList();

            // Sorting happens after mapping and orders by the summary name.
            return new GetAllProjectSummariesAcrossAllSpacesBffResponse(list.Select(Map).OrderBy(a => a.Name).ToArray());
        }

        GetAllProjectSummariesAcrossAllSpacesBffResponse.ProjectSummary Map(Core.Model.Projects.Project project)
        {
            var id = project.Id.ToProjectId();
            // Git-persisted projects get a path built with a null GitRef through
            // ToProjectPathOrTemplate. Other projects use the plain project path.
            var projectPath = project.PersistenceSettings is GitPersistenceSettings
                ? (id, (GitRef)null).ToProjectPathOrTemplate()
                : id.ToProjectPath();

            var projectRoutes = Route
                .Api
                .ForSpace(project.SpaceId).ForProject(projectPath);

            return new GetAllProjectSummariesAcrossAllSpacesBffResponse.ProjectSummary(
                    project.Id,
                    project.Name,
                    project.Slug,
                    project.IsDisabled,
                    project.ProjectGroupId,
                    project.SpaceId,
                    project.TenantedDeploymentMode)
                {
                    Description = project.Description,
                    Logo = projectRoutes.Logo
                        .Resolve(new {cacheKey = CacheBuster.MakeKey(project)})
                };
        }
    }
}
