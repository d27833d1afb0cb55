/*
 * Builds a report of which active users can deploy which projects to a set of requested
 * environments, across every space. The public method first checks that the caller may view the
 * report, then reads through a query context that spans all space partitions with full
 * permissions. For each environment it loads that environment's space: projects, channels,
 * environments and lifecycles. It keeps the enabled projects whose lifecycle channels reach the
 * environment. Each active user's principal then runs a scoped check on whether it could create a
 * synthetic deployment for that project and environment, and the outcomes become flat records
 * labelled with space names.
 */
using System.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using ModelRestrictionMap = Octopus.Core.Security.Restrictions.ModelRestrictionMap;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.PlatformHub;

public class DeploymentPermissionsService(
    IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentStore,
    IReadOnlyDocumentStore<Model.Users.User, UserId> userStore,
    IReadOnlyDocumentStore<Project, string> projectStore,
    IReadOnlyDocumentStore<Channel, string> channelStore,
    IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleStore,
    IReadOnlyDocumentStore<Model.Spaces.Space, string> spaceStore,
    IOctopusPrincipalLoader principalLoader,
    IPrincipalScopedUnitOfWorkExecutorProvider principalScopedUnitOfWorkExecutorProvider,
    IAccessChecker<ModelRestrictionMap.DeploymentPermissionsReport> deploymentPermissionsReportAccessChecker,
    IOctopusQueryContext originalQueryContext) : IDeploymentPermissionsService
{
    /// <summary>
    /// Returns one record per requested environment, deployable project and active user, including
    /// users who are refused, whose Reason explains the refusal. For example, 2 environments with 3
    /// deployable projects each and 10 users give 60 records. Repeated environment ids are
    /// processed again and repeat their records. An empty id array still performs the view check
    /// and loads users, but returns an empty list.
    /// </summary>
    public async Task<List<DeploymentPermissionsRecord>> DetermineWhoCanDeployToEnvironments(string[] environmentIds, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity("DeploymentPermissionsService.DetermineWhoCanDeployToEnvironments", ActivityKind.Internal);

        activity?.SetTag("octopus.query.environment_ids.count", environmentIds.Length);

        // The view check runs before any data is read, so the unrestricted context below is only
        // reached after it.
        deploymentPermissionsReportAccessChecker.AssertCanView(new ModelRestrictionMap.DeploymentPermissionsReport());

        // This context ignores both space partitioning and the caller's own permissions, so every
        // project, channel and user is visible. Per-user permissions are evaluated separately,
        // inside each principal-scoped unit of work.
        var unrestrictedAllPartitionsQueryContext = originalQueryContext
            .ForAllSpacePartitions("Retrieving entities across all Spaces for Platform Hub report")
            .AsUserWithAllPermissions();

        var result = new List<WhoCanDeployResult>();
        // Users are loaded once and reused for every environment and project, and inactive users
        // never appear in the report.
        var allActiveUsers = await userStore.WithQueryContext(unrestrictedAllPartitionsQueryContext).Query()
            .Where(u => u.IsActive)
            .ToListAsync(cancellationToken);

        activity?.SetTag("octopus.users.count", allActiveUsers.Count);

        foreach (var requestedEnvironmentId in environmentIds)
        {
            using var environmentActivity = ActivitySources.Default.StartActivity("Finding users with access to an environment", ActivityKind.Internal);
            environmentActivity?.SetTag("octopus.environment.id", requestedEnvironmentId);

            // The environment's SpaceId scopes all the data loaded next. Space data is loaded
            // again for each requested environment, even when two environments share a space.
            var environment = await environmentStore.WithQueryContext(unrestrictedAllPartitionsQueryContext).GetAsync(requestedEnvironmentId, cancellationToken);
            environmentActivity?.SetTag("octopus.space.id", environment.SpaceId);

            var allProjectsInSpace = await projectStore.WithQueryContext(unrestrictedAllPartitionsQueryContext).ForSpace(environment.SpaceId)
                .Query()
                .ToListAsync(cancellationToken);
            environmentActivity?.SetTag("octopus.projects.count", allProjectsInSpace.Count);

            var spaceData = await LoadSpaceData(unrestrictedAllPartitionsQueryContext.ForSpace(environment.SpaceId), allProjectsInSpace, cancellationToken);
            environmentActivity?.SetTag("octopus.environments.count", spaceData.AllEnvironments.Count);
            environmentActivity?.SetTag("octopus.channels.count", spaceData.ChannelsByProject.SelectMany(g => g).Count());
            environmentActivity?.SetTag("octopus.lifecycles.count", spaceData.LifecyclesById.Count);

            // Disabled projects are dropped before the lifecycle check, so they never produce
            // records.
            var deployableProjects = allProjectsInSpace
                .Where(p => !p.IsDisabled)
                .Where(p => ProjectCanDeployToEnvironment(p, requestedEnvironmentId, spaceData))
                .ToList();
            environmentActivity?.SetTag("octopus.deployable_projects.count", deployableProjects.Count);

            foreach (var project in deployableProjects)
            {
                using var projectActivity = ActivitySources.Default.StartActivity("Finding users with access to a project", ActivityKind.Internal);
                projectActivity?.SetTag("octopus.project.id", project.Id);

                // One synthetic deployment per project is shared by the checks for every user.
                var potentialDeployment = CreatePotentialDeploymentForUserChecking(project, environment);

                var resultForProject = new List<WhoCanDeployResult>();
                foreach (var user in allActiveUsers)
                {
                    // A principal is built for each user inside the project loop, so the same user
                    // is loaded once per deployable project.
                    var principal = await principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None("Platform Hub Reporting"), cancellationToken);

                    // Running the check in an executor bound to the user's principal makes the
                    // access checker evaluate that user's permissions in the environment's space,
                    // not the unrestricted context used for loading.
                    var canDeploy = await principalScopedUnitOfWorkExecutorProvider
                        .GetExecutor(principal)
                        .Execute<IOctopusQueryExecutor, RestrictionResult>((queryExecutor, _) =>
                        {
                            var scopedDeploymentRestrictions = queryExecutor.ForSpace(environment.SpaceId).GetAccessChecker<Deployment>();
                            return Task.FromResult(scopedDeploymentRestrictions.CanCreate(potentialDeployment));
                        }, cancellationToken, "Check if user can deploy to project");

                    resultForProject.Add(new WhoCanDeployResult
                    {
                        User = user,
                        Project = project,
                        Environment = environment,
                        CanDeploy = canDeploy.IsAllowed,
                        Reason = canDeploy.Reason
                    });
                }

                projectActivity?.SetTag("octopus.users.who_can_deploy.count", resultForProject.Count(r => r.CanDeploy));
                result.AddRange(resultForProject);
            }
        }

        // Names are fetched only for spaces that appear in the results. A space missing from the
        // lookup is shown as "Unknown".
        var spaceNameLookup = await GetSpaceNamesLookup(
            unrestrictedAllPartitionsQueryContext,
            result.Select(r => r.Project.SpaceId).Distinct().ToList(), cancellationToken);

        activity?.SetTag("octopus.users.who_can_deploy_records.count", result.Count(r => r.CanDeploy));

        // DisplayName falls back to Username when it is null, so the display column always has a
        // value.
        return result.Select(r => new DeploymentPermissionsRecord(
                r.User.Id, r.User.Username,
                r.User.DisplayName ?? r.User.Username, r.User.EmailAddress,
                r.Environment.Name, r.Environment.Id, r.Project.Name,
                r.Project.GetProjectLogoPath(), r.Project.Id,
                r.CanDeploy, r.Reason,
                r.Project.SpaceId, spaceNameLookup.GetValueOrDefault(r.Project.SpaceId, "Unknown"),
                r.Project.Slug))
            .ToList();
    }

    /// <summary>
    /// Reads only the Id and Name of the listed spaces. Because the ids passed in are distinct,
    /// ToDictionary does not meet duplicate keys.
    /// </summary>
    async Task<Dictionary<SpaceId, string>> GetSpaceNamesLookup(IOctopusQueryContext queryContext, IList<SpaceId> spaceIds, CancellationToken cancellationToken)
    {
        var spaces = await spaceStore.WithQueryContext(queryContext)
            .Query()
            .Where(s => spaceIds.Contains(s.Id.ToSpaceId()))
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(cancellationToken);

        return spaces.ToDictionary(x => x.Id.ToSpaceId(), x => x.Name);
    }

    /// <summary>
    /// Holds one user/project/environment outcome until the records are built and space names are
    /// known.
    /// </summary>
    private class WhoCanDeployResult
    {
        public required Model.Users.User User { get; init; }
        public required Project Project { get; init; }
        public required StaticDeploymentEnvironment Environment { get; init; }
        public required bool CanDeploy { get; init; }
        public required string Reason { get; init; }
    }

    /// <summary>
    /// Loads channels for the given projects only, plus every environment in the space and each
    /// lifecycle referenced by a project or by a channel override. For example, two projects on L1
    /// and one channel overriding to L2 give lifecycle ids [L1, L2].
    /// </summary>
    async Task<SpaceData> LoadSpaceData(IOctopusQueryContext unrestrictedSpaceQueryContext,
        IReadOnlyList<Project> projects, CancellationToken cancellationToken)
    {
        var projectIds = projects.Select(p => p.Id.ToProjectId()).ToList();
        var allChannels = await channelStore.WithQueryContext(unrestrictedSpaceQueryContext).Query()
            .Where(c => projectIds.Contains(c.ProjectId))
            .ToListAsync(cancellationToken);

        var allEnvironments = await environmentStore.WithQueryContext(unrestrictedSpaceQueryContext).Query().ToListAsync(cancellationToken);

        var lifecycleIds = projects
            .Select(p => p.LifecycleId)
            .Concat(allChannels
                .Where(c => c.LifecycleId != null)
                .Select(c => c.LifecycleId!.Value))
            .Distinct()
            .ToList();

        var lifecycles = await lifecycleStore.WithQueryContext(unrestrictedSpaceQueryContext)
            .TryGetManyAsync(lifecycleIds, cancellationToken);

        return new SpaceData
        {
            AllEnvironments = allEnvironments,
            ChannelsByProject = allChannels.ToLookup(c => c.ProjectId),
            LifecyclesById = lifecycles.ToDictionary(l => l.Id),
        };
    }

    /// <summary>
    /// A project with no channels gets an empty lookup group and returns false. The method returns
    /// true at the first lifecycle phase whose deployment targets include the environment id.
    /// </summary>
    bool ProjectCanDeployToEnvironment(
        Project project,
        string environmentId,
        SpaceData spaceData)
    {
        var channels = spaceData.ChannelsByProject[project.Id.ToProjectId()];
        // Only channels of type Lifecycle are checked. Channels of any other type cannot make a
        // project count as deployable.
        foreach (var defaultChannel in channels.Where(c => c.Type == ChannelType.Lifecycle))
        {
            // A channel without its own lifecycle uses the project's lifecycle.
            var lifecycleId = defaultChannel.LifecycleId?.Value ?? project.LifecycleId;

            // Lifecycles that were not loaded are skipped, not treated as an error.
            if (!spaceData.LifecyclesById.TryGetValue(lifecycleId, out var lifecycle))
                continue;

            // Phases are built against the space's full environment list, so the targets they
            // report refer to that space's environments.
            foreach (var phase in lifecycle.BuildPhaseView(spaceData.AllEnvironments))
            {
                if (phase.GetAllDeploymentTargets().Select(e => e.Value).Contains(environmentId))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the project, its space and the environment id come from the inputs. The release id,
    /// channel id, version "0.0.0" and environment name are fixed values, shared by every check
    /// built here.
    /// </summary>
    internal static Deployment CreatePotentialDeploymentForUserChecking(Project project, StaticDeploymentEnvironment environment)
    {
        var fakeRelease = new Release("Fake".ToReleaseId(),
            project.SpaceId,
            project.Id.ToProjectId(),
            "Fake".ToChannelId(),
            "0.0.0",
            new ReleaseDeploymentSettings(), releaseCreated: null, releaseNotes: null,
            null);

        // A new Guid per call gives each synthetic deployment its own id.
        var deployment = new Deployment(
            Guid.NewGuid().ToString().ToDeploymentId(), // fake ID just for this security check
            project,
            fakeRelease,
            new StaticDeploymentEnvironment(project.SpaceId, environment.Id.ToDeploymentEnvironmentId(), "Dummy", "dummy", null),
            null);
        return deployment;
    }

    /// <summary>
    /// Per-space lookups shared by every project check for one environment.
    /// </summary>
    class SpaceData
    {
        public required IReadOnlyList<StaticDeploymentEnvironment> AllEnvironments { get; init; }
        public required ILookup<ProjectId, Channel> ChannelsByProject { get; init; }
        /// <summary>
        /// Keyed by the lifecycle's string id, which matches both project.LifecycleId and channel
        /// LifecycleId.Value in ProjectCanDeployToEnvironment.
        /// </summary>
        public required Dictionary<string, Model.Lifecycles.Lifecycle> LifecyclesById { get; init; }
    }
}
