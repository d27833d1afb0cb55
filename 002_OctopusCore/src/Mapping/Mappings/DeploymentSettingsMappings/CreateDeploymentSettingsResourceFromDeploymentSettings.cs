/*
 * Builds the API resource for a project's deployment settings from the stored model. Create copies
 * most fields directly, copies the connectivity policy, builds links, and awaits the versioning
 * strategy mapping. That mapping reads stores only when a donor package is set. In that case it
 * loads the project, then its deployment process: from a project template snapshot when the
 * project has template details, otherwise by git ref or database id. It then expands process
 * template steps and turns the donor package's action reference into names. Both store reads run
 * with all permissions, whatever the caller's own rights.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;

public class CreateDeploymentSettingsResourceFromDeploymentSettings : ICreateDeploymentSettingsResourceFromDeploymentSettings
{
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

    public CreateDeploymentSettingsResourceFromDeploymentSettings(
        IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IProcessTemplateStepExpander processTemplateStepExpander,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
    {
        this.deploymentProcessStore = deploymentProcessStore;
        this.processTemplateStepExpander = processTemplateStepExpander;
        this.projectStore = projectStore;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
    }

    public async Task<DeploymentSettingsResource> Create(DeploymentSettings source, CancellationToken cancellationToken)
    {
        // The metadata supplies only the two last-modified fields at the end of the initializer.
        var metadata = source.GetMetadata();

        return new DeploymentSettingsResource
        {
            Id = source.Id.ToLegacyStringId(),
            SpaceId = source.SpaceId,
            ProjectId = source.ProjectId,
            VersioningStrategy = await MapToNewVersioningStrategyResource(source, cancellationToken),
            ConnectivityPolicy = MapToNewDeploymentConnectivityPolicy(source),
            DeploymentChangesTemplate = source.DeploymentChangesTemplate,
            ReleaseNotesTemplate = source.ReleaseNotesTemplate,
            DefaultGuidedFailureMode = source.DefaultGuidedFailureMode,
            DefaultToSkipIfAlreadyInstalled = source.DefaultToSkipIfAlreadyInstalled,
            ForcePackageDownload = source.ForcePackageDownload,
            FailTargetDiscovery = source.FailTargetDiscovery,
            Links = GetLinks(source.SpaceId, source),
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };
    }

    /// <summary>
    /// Template is always copied. The donor package fields stay unset when there is no donor
    /// package, and that early return also skips both store loads and the step expansion.
    /// </summary>
    private async Task<VersioningStrategyResource> MapToNewVersioningStrategyResource(DeploymentSettings source, CancellationToken cancellationToken)
    {
        var versioningStrategyResource = new VersioningStrategyResource
        {
            Template = source.VersioningStrategy.Template
        };

        var donorPackage = source.VersioningStrategy.DonorPackage;
        if (donorPackage == null)
            return versioningStrategyResource;

        var deploymentProcess = await GetDeploymentProcessForProject(source, cancellationToken);

        // The name mapper is given the expanded process rather than the stored one, so the donor's
        // action is looked up among the expanded steps.
        var expandedProcess = await processTemplateStepExpander.TryExpand(deploymentProcess, cancellationToken);

        // The raw action id is kept as LegacyDonorPackageStepId next to the name-based
        // DonorPackage, so the resource carries both forms.
        versioningStrategyResource.LegacyDonorPackageStepId = donorPackage.DeploymentActionId.Value;
        versioningStrategyResource.DonorPackage = DeploymentActionPackageNameMapper.MapToNames(expandedProcess, donorPackage);

        return versioningStrategyResource;
    }

    private async Task<DeploymentProcess> GetDeploymentProcessForProject(DeploymentSettings source, CancellationToken cancellationToken)
    {
        // The project is loaded only to decide where the deployment process comes from. It is read
        // with all permissions, so the caller's access to the project does not affect the result.
        var project = await projectStore
            .AsUserWithAllPermissions("Loading project to resolve deployment process for versioning strategy mapping")
            .GetAsync(source.ProjectId.Value, cancellationToken);
        // For a templated project, the process comes from the template snapshot loader, using the
        // path built from the loaded project. In this branch source.ProjectPath and the deployment
        // process store are not used.
        if (project.ProjectTemplateDetails != null)
        {
            var projectReferenceAtProjectTemplateSnapshotId = ProjectReference.FromProjectPath(project, project.ToProjectPath());
            return await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(
                projectReferenceAtProjectTemplateSnapshotId,
                cancellationToken);
        }

        var path = source.ProjectPath;
        // A path that carries a non-null git ref maps to a git-based process id for that ref.
        // Every other path, including a git path whose GitRef is null, falls back to the database
        // id derived from the project id.
        DeploymentProcessIdentifier dpId = path is ProjectPathWithGitRef { GitRef: { } gitRef }
            ? new DeploymentProcessGitId(path.ProjectId, gitRef)
            : DeploymentProcessDatabaseId.DeriveFromProjectId(path.ProjectId);

        // DeploymentActionPackageNameMapper reads the deployment process to map packages, regardless of permissions
        var deploymentProcess = await deploymentProcessStore
            .AsUserWithAllPermissions(nameof(DeploymentActionPackageNameMapper) + " reads the deployment process to map packages, regardless of permissions")
            .GetAsync(dpId, cancellationToken);

        return deploymentProcess;
    }

    CalvaDor.MessageContracts.LinkCollection GetLinks(SpaceId spaceId, IHaveProject source)
    {
        // Both links come from the same project-scoped routes, built from the space and the
        // source's project path: Self points at the deployment settings Get route, and "Project"
        // at the project's Get route resolved with no extra values.
        var routes = Route.Api.ForSpace(spaceId).ForProject(source.ProjectPath);
        return CalvaDor.MessageContracts.LinkCollection.Self(routes.DeploymentSettings.Get)
            .Add("Project", UrlTemplate.Resolve(routes.Get, new { }));
    }

    /// <summary>
    /// The mapping is static because it needs no stores. TargetRoles goes through Clone() rather
    /// than being assigned, while the other three policy values are copied as they are.
    /// </summary>
    static DeploymentConnectivityPolicy MapToNewDeploymentConnectivityPolicy(DeploymentSettings source)
    {
        return new DeploymentConnectivityPolicy
        {
            SkipMachineBehavior = source.ConnectivityPolicy.SkipMachineBehavior,
            TargetRoles = source.ConnectivityPolicy.TargetRoles.Clone(),
            AllowDeploymentsToNoTargets = source.ConnectivityPolicy.AllowDeploymentsToNoTargets,
            ExcludeUnhealthyTargets = source.ConnectivityPolicy.ExcludeUnhealthyTargets
        };
    }
}
