/*
 * Builds the API ProjectResource for a stored Project, copying plain fields straight across and
 * resolving the parts that need lookups. Create reads the deployment process only when a release
 * creation package is set, so that package references can be turned into names. It asks the
 * project template snapshot loader for the resolved version and the sharing flag only when the
 * project was made from a template. LinksForResource is static and builds the link set from the
 * project's routes, choosing Git or database routes from the persistence settings. CreateMany
 * awaits Create for one project at a time and keeps the input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Mapping
{
    /// <summary>
    /// Stateless apart from the three injected services, so one instance can map any number of
    /// projects.
    /// </summary>
    public class CreateProjectResourceFromProject : ICreateProjectResourceFromProject
    {
        /// <summary>
        /// Used only when a project has a release creation package, to look up the package names
        /// inside its deployment process.
        /// </summary>
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        /// <summary>
        /// Used only for projects created from a project template, to resolve the template version
        /// and find out whether the template is shared.
        /// </summary>
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public CreateProjectResourceFromProject(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.deploymentProcessStore = deploymentProcessStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        /// <summary>
        /// Awaits the process store and the template loader only on the branches that need them, so
        /// a project with neither a release creation package nor template details completes without
        /// any store or loader call.
        /// </summary>
        public async Task<ProjectResource> Create(Project source, CancellationToken cancellationToken)
        {
            // Null sources get defaults here: a missing library variable set list becomes an empty
            // list, and a null resilient pipeline flag becomes false. Each tag uses its canonical
            // name when the mapper finds one and otherwise falls back to the raw tag id before
            // conversion.
            var subject = new ProjectResource
            {
                SpaceId = source.SpaceId,
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                Slug = source.Slug,
                IsDisabled = source.IsDisabled,
                VariableSetId = VariableSet.GetIdStringForOwner<Project, string>(source),
                DeploymentProcessId = DeploymentProcess.GetIdStringForOwner(source.Id.ToProjectId()),
                ClonedFromProjectId = source.ClonedFromProjectId?.ToProjectId(),
                ProjectGroupId = source.ProjectGroupId,
                LifecycleId = source.LifecycleId,
                AutoCreateRelease = source.AutoCreateRelease,
                DiscreteChannelRelease = source.DiscreteChannelRelease,
                IncludedLibraryVariableSetIds = source.IncludedLibraryVariableSetIds == null ? new List<string>() : source.IncludedLibraryVariableSetIds.ToList(),
                TenantedDeploymentMode = source.TenantedDeploymentMode,
                Icon = source.Icon == null ? null : new IconResource(source.Icon.Id, source.Icon.Color),
                AllowIgnoreChannelRules = source.AllowIgnoreChannelRules,
                ExecuteDeploymentsOnResilientPipeline = source.ExecuteDeploymentsOnResilientPipeline ?? false,
                ProvisioningRunbookId = source.ProvisioningRunbookId,
                DeprovisioningRunbookId = source.DeprovisioningRunbookId,
                CombineHealthAndSyncStatusInDashboardLiveStatus = source.CombineHealthAndSyncStatusInDashboardLiveStatus,
                DefaultPowerShellEdition = source.DefaultPowerShellEdition?.Value,
                ProjectTags = source.Tags.Select(t => (canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.TagId) ?? t.TagId).ToTagCanonicalIdOrName()).ToList()
            };
            // Extension settings are copied into the resource's existing collection rather than
            // assigned as a new reference.
            subject.ExtensionSettings.ReplaceAll(source.ExtensionSettings);
            // Both values stay null when there is no release creation package, so the strategy
            // resource built below still exists but carries only the channel id.
            string legacyReleaseCreationPackageStepId = null;
            DeploymentActionPackageResource releaseCreationPackage = null;
            var packageReleaseCreationPackage = source.ReleaseCreationStrategy?.ReleaseCreationPackage;
            if (packageReleaseCreationPackage != null)
            {
                // The raw step id is kept as the legacy value next to the name-based mapping, so
                // clients that read either form still get a value.
                legacyReleaseCreationPackageStepId = packageReleaseCreationPackage.DeploymentActionId.Value;

                var projectReference = ProjectReference.FromProjectPath(source, source.ToProjectPath());

                // The process id comes from the project path, and the elevated store view lets the
                // mapping succeed even when the caller cannot view the process.
                var deploymentProcess = await deploymentProcessStore
                    .AsUserWithAllPermissions("DeploymentActionPackageNameMapper reads the deployment process to map packages, regardless of permissions")
                    .GetAsync(projectReference.DeploymentProcessId, cancellationToken);

                releaseCreationPackage = DeploymentActionPackageNameMapper.MapToNames(deploymentProcess, packageReleaseCreationPackage);
            }

            // ChannelId is null when the project has no release creation strategy, because of the
            // null-conditional access.
            subject.ReleaseCreationStrategy = new ReleaseCreationStrategyResource
            {
                LegacyReleaseCreationPackageStepId = legacyReleaseCreationPackageStepId,
                ReleaseCreationPackage = releaseCreationPackage,
                ChannelId = source.ReleaseCreationStrategy?.ChannelId.ToChannelId()
            };

            subject.Templates = source.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList();

            // Environment and release ids are unwrapped to strings, and the tenant id stays null
            // for overrides that are not tenant-specific.
            subject.AutoDeployReleaseOverrides.AddRange(source.AutoDeployReleaseOverrides.Select(r =>
                new AutoDeployReleaseOverrideResource(r.EnvironmentId.Value, r.TenantId?.Value, r.ReleaseId.Value)));

            // Only Git persistence marks the resource as version controlled. Any other settings
            // type leaves both properties as the resource initialised them.
            if (source.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
            {
                subject.IsVersionControlled = true;
                subject.PersistenceSettings = gitPersistenceSettings.ToGitPersistenceSettingsResource();
            }
            else if (source.PersistenceSettings is DatabasePersistenceSettings)
            {
                subject.PersistenceSettings = new DatabasePersistenceSettingsResource();
            }

            // The version reported is the one the upgrade constraint resolves to at this moment,
            // not a stored version. The constraint itself is passed through unchanged, and
            // IsShared comes from a separate lookup by slug within the project's space.
            if (source.ProjectTemplateDetails != null)
            {
                var reference = ProjectReference.FromProjectPath(source, source.ToProjectPath());
                var version = await projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(reference, cancellationToken);
                var resolvedProjectTemplateVersionIdentifier = new ProjectTemplateVersionIdentifier(source.ProjectTemplateDetails.Slug, version.Version);
                var isShared = await projectTemplateSnapshotLoader.IsProjectTemplateShared(source.ProjectTemplateDetails.Slug, source.SpaceId, cancellationToken);
                var resolvedProjectTemplateDetails = new ResolvedProjectTemplateDetails(resolvedProjectTemplateVersionIdentifier, source.ProjectTemplateDetails.UpgradeConstraint, isShared);
                subject.ProjectTemplateDetails = resolvedProjectTemplateDetails.ToResolvedProjectTemplateDetailsResource();
            }

            subject.Links = LinksForResource(source);
            return subject;
        }

        /// <summary>
        /// Fills the array by position in enumeration order and awaits each project before starting
        /// the next, so store and loader calls never overlap. An empty collection yields an empty
        /// array.
        /// </summary>
        public async Task<ProjectResource[]> CreateMany(IReadOnlyCollection<Project> source, CancellationToken cancellationToken)
        {
            var results = new ProjectResource[source.Count];
            var idx = 0;
            foreach (var subject in source)
            {
                results[idx++] = await Create(subject, cancellationToken);
            }

            return results;
        }

        /// <summary>
        /// Git projects get routes built with a null Git ref, which gives a path template rather
        /// than a path bound to a branch. Other projects get a plain project path. The concrete
        /// type of the routes object then decides which extra links are added.
        /// </summary>
        public static LinkCollection LinksForResource(Project project)
        {
            ProjectId projectId = project.Id.ToProjectId();
            ProjectRoutesForProject routes = Route.Api
                                                  .ForSpace(project.SpaceId)
                                                  .ForProject(project.PersistenceSettings is GitPersistenceSettings
                                                                  ? (projectId, (GitRef)null).ToProjectPathOrTemplate()
                                                                  : projectId.ToProjectPath());

            // This common set is added for every project. The Logo link carries a cache-buster key
            // built from the project, and the Web link points at the web UI route instead of the
            // API.
            var links = LinkCollection.Self(routes.Get)
                                      .Add("Variables", routes.Variables.GetDatabaseVariables)
                                      .Add("Releases", routes.Releases.Index)
                                      .Add("Channels", routes.Channels.Index)
                                      .Add("Triggers", routes.Triggers.Template)
                                      .Add("ScheduledTriggers", routes.ScheduledTriggers.Index)
                                      .Add("OrderChannels", routes.Channels.Order)
                                      .Add("Progression", routes.Progression)
                                      .Add("RunbookTaskRunDashboardItemsTemplate", Route.Api.ForSpace(project.SpaceId).Progression.GetTaskRunsForRunbookTemplate) // Allows us to render a list of tasks a specific runbook has been run in - seperate part from Runbook Dashboard
                                      .Add("DeploymentProcess", routes.DeploymentProcess.Get)
                                      .Add("DeploymentSettings", routes.DeploymentSettings.Get)
                                      .Add("Web", Route.Web.ForSpace(project.SpaceId).Projects.Show.Resolve(new { id = project.Id }))
                                      .Add("Logo", routes.Logo.Resolve(new { cachebuster = CacheBuster.MakeKey(project) }))
                                      .Add("Metadata", routes.Metadata)
                                      .Add("Runbooks", routes.Runbooks.Index)
                                      .Add("RunbookSnapshots", routes.RunbookSnapshots.GetSnapshotsByName)
                                      .Add("Summary", routes.GetSummary)
                                      .Add("GitConnectionTest", routes.GitConnectivityCheck)
                                      .Add("InsightsMetrics", routes.Insights.InsightsMetrics);

            // Database-stored projects get links to check Git compatibility and to convert the
            // project to Git.
            if (routes is ProjectRoutesForBareProject bareProjectRoutes)
            {
                links.Add("GitCompatibilityReport", bareProjectRoutes.GitCompatibilityReport)
                     .Add("ConvertToGit", bareProjectRoutes.ConvertToGit)
                     .Add("ConvertToVcs", bareProjectRoutes.ConvertToGit); // Duplicate link, more correctly named from a conceptual perspective
            }

            // Git projects get links for browsing refs and commits, detecting repository changes
            // and validating a Git ref.
            if (routes is ProjectRoutesForGitProject gitProjectRoutes)
            {
                links.Add("Branches", gitProjectRoutes.GetBranches)
                     .Add("Tags", gitProjectRoutes.GetTags)
                     .Add("NamedRefs", gitProjectRoutes.GetNamedRefs)
                     .Add("Commits", gitProjectRoutes.GetCommits)
                     .Add("RepositoryModified", gitProjectRoutes.RepositoryModified)
                     .Add("ValidateGitRef", gitProjectRoutes.ValidateGitRef);

                // Within Git projects, the conversion state decides where variables and runbooks
                // are served from.
                if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
                {
                    // Once variables live in Git, the Variables link is overwritten to read from
                    // Git, and the database route stays reachable as SensitiveVariables. Otherwise
                    // the project gets a link to migrate its variables.
                    if (gitPersistenceSettings.ConversionState.VariablesAreInGit)
                    {
                        links["Variables"] = gitProjectRoutes.Variables.Get;
                        links.Add("SensitiveVariables", gitProjectRoutes.Variables.GetDatabaseVariables);
                    }
                    else
                    {
                        links.Add("MigrateVariablesToGit", gitProjectRoutes.MigrateVariablesToGit);
                    }

                    if (gitPersistenceSettings.ConversionState.RunbooksAreInGit)
                    {
                        // Overwrites the Runbooks link added earlier, so only one Runbooks entry
                        // remains and it points at the Git runbooks.
                        links["Runbooks"] = gitProjectRoutes.GitRunbooks;
                    }
                }
            }

            return links;
        }
    }
}
