/*
 * Loads published project template versions from document stores and turns them into parameter
 * values, variables, a deployment process, or a yes/no share check for a consuming space. A
 * version is found either by exact slug and version, or by slug plus an upgrade constraint that
 * picks the most recently published match. Lookups can first confirm the template is shared to the
 * space and throw if not, but most public loaders here pass false and skip that check. The
 * deployment-process path converts the template, hydrates its packages, then writes stored package
 * parameter values into deployment steps and process template usages. The Sync methods repeat the
 * exact-version lookup and share check without awaiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.PlatformHub;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ProjectTemplateSnapshotLoader : IProjectTemplateSnapshotLoader
    {
        /// <summary>
        /// Read-only stores for template versions, per-project stored values and share records; the
        /// registries are only handed on to the parameter extension methods.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore;
        readonly IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore;
        readonly IDeployReleaseActionPackageHydrator deployReleaseActionPackageHydrator;
        readonly IControlTypeRegistry controlTypeRegistry;
        readonly IVariableTypeRegistry variableTypeRegistry;

        public ProjectTemplateSnapshotLoader(IReadOnlyDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<TemplatedProjectValues, TemplatedProjectValuesIdentifier> templatedProjectValuesDocumentStore,
            IReadOnlyDocumentStore<ProjectTemplateShare, ProjectTemplateShareId> projectTemplateShareDocumentStore,
            IDeployReleaseActionPackageHydrator deployReleaseActionPackageHydrator,
            IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry)
        {
            this.projectTemplateVersionDocumentStore = projectTemplateVersionDocumentStore;
            this.templatedProjectValuesDocumentStore = templatedProjectValuesDocumentStore;
            this.projectTemplateShareDocumentStore = projectTemplateShareDocumentStore;
            this.deployReleaseActionPackageHydrator = deployReleaseActionPackageHydrator;
            this.controlTypeRegistry = controlTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
        }

        /// <summary>
        /// Resolves the version through the upgrade constraint without a share check. The stored
        /// values may be null when no record exists and are passed on as they are, together with
        /// the template's parameters.
        /// </summary>
        public async Task<ReadOnlyVariableCollection> LoadTemplatedProjectParameterValues(ProjectTemplateSlug projectTemplateSlug, UpgradeConstraint versionMask, SpaceId spaceId,
            TemplatedProjectValuesIdentifier templatedProjectValuesIdentifier,
            CancellationToken cancellationToken)
        {
            var projectTemplateVersion = await GetProjectTemplateVersion(projectTemplateSlug, versionMask, spaceId, cancellationToken, false);
            var templatedParameterValues = await templatedProjectValuesDocumentStore.GetOrNullAsync(templatedProjectValuesIdentifier, cancellationToken);

            var templatedVariables = projectTemplateVersion.ProjectTemplate.Parameters.GetTemplatedProjectParameterValues(templatedParameterValues, controlTypeRegistry).AsReadOnly();

            return templatedVariables;
        }

        /// <summary>
        /// Looks up one exact version without a share check and builds values from its parameters,
        /// passing the slug and both registries to the extension method.
        /// </summary>
        public async Task<ReadOnlyVariableCollection> LoadProjectTemplateParameterValues(ProjectTemplateVersionIdentifier id, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var projectTemplateVersion = await GetProjectTemplateVersion(id, spaceId, cancellationToken, false);

            var parameterValues = projectTemplateVersion.ProjectTemplate.Parameters
                .GetProjectTemplateParameterValues(id.Slug, controlTypeRegistry, variableTypeRegistry).AsReadOnly();

            return parameterValues;
        }
        
        /// <summary>
        /// Blocking twin of LoadProjectTemplateParameterValues that uses the same exact-version
        /// lookup.
        /// </summary>
        public ReadOnlyVariableCollection LoadProjectTemplateParameterValuesSync(ProjectTemplateVersionIdentifier id, SpaceId spaceId)
        {
            var projectTemplateVersion = GetProjectTemplateVersionSync(id, spaceId, false);
            var parameterValues = projectTemplateVersion.ProjectTemplate.Parameters
                .GetProjectTemplateParameterValues(id.Slug, controlTypeRegistry, variableTypeRegistry).AsReadOnly();

            return parameterValues;
        }

        /// <summary>
        /// Keeps the default share check, so it throws ProjectTemplateUnsharedException when the
        /// template is not shared to the space, unlike the value and variable loaders.
        /// </summary>
        public async Task<IReadOnlyList<ProjectTemplateParameter>> LoadParameters(ProjectTemplateSlug projectTemplateSlug, UpgradeConstraint versionMask, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var projectTemplateVersion = await GetProjectTemplateVersion(projectTemplateSlug, versionMask, spaceId, cancellationToken);

            return projectTemplateVersion.ProjectTemplate.Parameters;
        }

        /// <summary>
        /// Returns the template's variable collection from the exact version as stored, without a
        /// share check.
        /// </summary>
        public async Task<ReadOnlyVariableCollection> LoadVariables(ProjectTemplateVersionIdentifier id, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var projectTemplateVersion = await GetProjectTemplateVersion(id, spaceId, cancellationToken, validateSharedStatus: false);

            return projectTemplateVersion.ProjectTemplate.Variables;
        }
        
        public ReadOnlyVariableCollection LoadVariablesSync(ProjectTemplateVersionIdentifier id, SpaceId spaceId)
        {
            var projectTemplateVersion = GetProjectTemplateVersionSync(id, spaceId, validateSharedStatus: false);

            return projectTemplateVersion.ProjectTemplate.Variables;
        }

        /// <summary>
        /// Needs both a slug and an upgrade constraint on the reference, and keeps the default
        /// share check. Package values are injected only after hydration has run, so the fields set
        /// during injection are the last ones written. When no stored values exist, the hydrated
        /// process is returned unchanged.
        /// </summary>
        public async Task<DeploymentProcess> LoadAsDeploymentProcessForTemplatedProject(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            if (projectReference.ProjectTemplateSlug is null || projectReference.ProjectTemplateVersionUpgradeConstraint is null)
            {
                throw new Exception("Cannot load a templated deployment process snapshot for a non-templated project.");
            }

            var projectTemplateVersion = await GetProjectTemplateVersion(projectReference.ProjectTemplateSlug, projectReference.ProjectTemplateVersionUpgradeConstraint, projectReference.SpaceId, cancellationToken);
            var deploymentProcess = projectTemplateVersion.ProjectTemplate.ToDeploymentProcess(projectReference);

            await deployReleaseActionPackageHydrator.Hydrate(deploymentProcess, projectReference.SpaceId, cancellationToken);

            var templatedProjectValues = await templatedProjectValuesDocumentStore
                .AsUserWithAllPermissions("Templated project values are used to hydrate the deployment process, VariableView should not be required")
                .GetOrNullAsync(projectReference.TemplatedProjectValuesId, cancellationToken);

            if (templatedProjectValues is not null)
            {
                // Elements are visited in process order; anything other than a deployment step or
                // a process template usage is left untouched.
                foreach (var element in deploymentProcess.GetOrderedProcessElements())
                {
                    switch (element)
                    {
                        case DeploymentStep step:
                            InjectPackageParameterValuesIntoDeploymentStep(step, templatedProjectValues.PackageParameterValues);
                            break;
                        case ProcessTemplateUsage usage:
                            ResolveProcessTemplateUsagePackageParameters(usage, templatedProjectValues.PackageParameterValues);
                            break;
                    }
                }
            }

            return deploymentProcess;
        }

        /// <summary>
        /// Same guard as the deployment-process loader, but returns the resolved version itself and
        /// skips the share check.
        /// </summary>
        public async Task<ProjectTemplateVersion> LoadProjectTemplateVersionResolvedByUpgradeConstraint(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            if (projectReference.ProjectTemplateSlug is null || projectReference.ProjectTemplateVersionUpgradeConstraint is null)
            {
                throw new Exception("Cannot load a project template version for a non-templated project.");
            }

            return await GetProjectTemplateVersion(projectReference.ProjectTemplateSlug, projectReference.ProjectTemplateVersionUpgradeConstraint, projectReference.SpaceId, cancellationToken,
                validateSharedStatus: false);
        }
        
        /// <summary>
        /// Only the first share record whose slug matches is consulted, so any further records for
        /// the same slug are ignored. No record, or a record not shared to this space, gives false.
        /// </summary>
        public async Task<bool> IsProjectTemplateShared(ProjectTemplateSlug slug, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var shareArray = await projectTemplateShareDocumentStore
                .AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
                .Query()
                .FirstOrDefaultAsync(pts => pts.ProjectTemplateSlug == slug.Value, cancellationToken);

            if (shareArray == null || !shareArray.IsSharedToSpace(spaceId))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Blocking twin of IsProjectTemplateShared with the same first-record rule.
        /// </summary>
        public bool IsProjectTemplateSharedSync(ProjectTemplateSlug slug, SpaceId spaceId)
        {
            var shareArray = projectTemplateShareDocumentStore
                .AsUserWithAllPermissions("Project template consumers don't require PlatformHubView")
                .Query()
                .FirstOrDefault(pts => pts.ProjectTemplateSlug == slug.Value);

            if (shareArray == null || !shareArray.IsSharedToSpace(spaceId))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves a version from an upgrade constraint. The mask is first transformed for
        /// querying. The literal "prerelease" picks the newest prerelease, and any other value
        /// picks the newest non-prerelease whose version string starts with it. Either way, finding
        /// nothing throws EntityNotFoundException.
        /// </summary>
        async Task<ProjectTemplateVersion> GetProjectTemplateVersion(ProjectTemplateSlug projectTemplateSlug, UpgradeConstraint versionMask, SpaceId spaceId,
            CancellationToken cancellationToken, bool validateSharedStatus = true)
        {
            if (validateSharedStatus)
            {
                await ValidateProjectTemplateIsShared(projectTemplateSlug, spaceId, cancellationToken);
            }

            string queryableVersionMask = versionMask.TransformForQuery();

            // Sorting by PublishedDate descending makes FirstOrDefault return the most recently
            // published match, not the highest version number.
            var query = projectTemplateVersionDocumentStore
                .AsSystemRunner("Project template consumers don't require PlatformHubView")
                .Query()
                .OrderByDescending(ptv => ptv.PublishedDate)
                .Where(ptv => ptv.ProjectTemplate.Slug == projectTemplateSlug);

            // The prerelease branch ignores the version string entirely, so whichever prerelease
            // was published last wins.
            if (queryableVersionMask == "prerelease")
            {
                return await query
                    .Where(ptv => ptv.IsPreRelease)
                    .FirstOrDefaultAsync(cancellationToken)
                       ?? throw new EntityNotFoundException(
                           $"Could not find project template version for slug {projectTemplateSlug.Value} and version mask {versionMask.VersionMask}.");
            }

            // If the transformed mask were "2.", versions "2.0.3" and "2.4.1" would both match,
            // and whichever was published later is returned even when its number is lower.
            var projectTemplateVersion = await query
                    .Where(ptv => !ptv.IsPreRelease && ptv.Version.StartsWith(queryableVersionMask))
                    .FirstOrDefaultAsync(cancellationToken)
                   ?? throw new EntityNotFoundException($"Could not find project template version for slug {projectTemplateSlug.Value} and version mask {versionMask.VersionMask}.");

            return projectTemplateVersion;
        }

        /// <summary>
        /// Exact lookup: both slug and version must match. No ordering is applied, so if several
        /// documents matched, the one the store returns first would be used.
        /// </summary>
        async Task<ProjectTemplateVersion> GetProjectTemplateVersion(ProjectTemplateVersionIdentifier id, SpaceId spaceId, CancellationToken cancellationToken,
            bool validateSharedStatus = true)
        {
            if (validateSharedStatus)
            {
                await ValidateProjectTemplateIsShared(id.Slug, spaceId, cancellationToken);
            }

            var query = projectTemplateVersionDocumentStore
                .AsSystemRunner("Project template consumers don't require PlatformHubView")
                .Query();

            var projectTemplateVersion = await query
                    .Where(ptv => ptv.ProjectTemplate.Slug == id.Slug)
                    .Where(ptv => ptv.Version == id.Version)
                    .FirstOrDefaultAsync(cancellationToken)
                   ?? throw new EntityNotFoundException($"Could not find project template version for slug {id.Slug.Value} and version {id.Version}.");

            return projectTemplateVersion;
        }

        /// <summary>
        /// Blocking twin of the exact-version lookup, with the same rules and the same exception
        /// when nothing matches.
        /// </summary>
        ProjectTemplateVersion GetProjectTemplateVersionSync(
            ProjectTemplateVersionIdentifier id,
            SpaceId spaceId,
            bool validateSharedStatus = true)
        {
            if (validateSharedStatus)
            {
                ValidateProjectTemplateIsSharedSync(id.Slug, spaceId);
            }

            var query = projectTemplateVersionDocumentStore
                .AsSystemRunner("Project template consumers don't require PlatformHubView")
                .Query();

            var projectTemplateVersion = query
                    .Where(ptv => ptv.ProjectTemplate.Slug == id.Slug)
                    .Where(ptv => ptv.Version == id.Version)
                    .FirstOrDefault()
                   ?? throw new EntityNotFoundException($"Could not find project template version for slug {id.Slug.Value} and version {id.Version}.");

            return projectTemplateVersion;
        }

        /// <summary>
        /// Turns a negative share check into ProjectTemplateUnsharedException carrying the slug
        /// value.
        /// </summary>
        async Task ValidateProjectTemplateIsShared(ProjectTemplateSlug slug, SpaceId spaceId, CancellationToken cancellationToken)
        {
            if (!await IsProjectTemplateShared(slug, spaceId, cancellationToken))
            {
                throw new ProjectTemplateUnsharedException(slug.Value);
            }
        }
        
        void ValidateProjectTemplateIsSharedSync(ProjectTemplateSlug slug, SpaceId spaceId)
        {
            if (!IsProjectTemplateSharedSync(slug, spaceId))
            {
                throw new ProjectTemplateUnsharedException(slug.Value);
            }
        }

        /// <summary>
        /// Every package of every action is compared with every stored value. Each match overwrites
        /// the package id, version and feed, so if several values match one package, the last one
        /// in the list wins. Packages with no match keep what hydration gave them.
        /// </summary>
        void InjectPackageParameterValuesIntoDeploymentStep(DeploymentStep step, List<PackageParameterValue> packageParameterValues)
        {
            foreach (var action in step.Actions)
            {
                foreach (var package in action.Packages)
                {
                    foreach (var packageParameterValue in packageParameterValues)
                    {
                        if (package.IsPackageParameterFor(packageParameterValue))
                        {
                            package.PackageId = packageParameterValue.PackageId;
                            package.Version = packageParameterValue.Version;
                            package.FeedIdOrName = packageParameterValue.Feed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links a usage's parameters to stored package values by matching the parameter's value to
        /// a stored value's name. For example, a stored value named "WebPackage" and a usage
        /// parameter "AppPackage" whose value is "WebPackage" add a copy named "AppPackage" with
        /// the stored package id, version and feed.
        /// </summary>
        void ResolveProcessTemplateUsagePackageParameters(ProcessTemplateUsage usage, List<PackageParameterValue> packageParameterValues)
        {
            foreach (var packageParameterValue in packageParameterValues)
            {
                foreach (var variableReference in usage.ParameterValues.Where(v => v.Value == packageParameterValue.Name))
                {
                    // The with-expression builds a renamed copy, so the shared list entry keeps
                    // its name for the steps and other usages that still match on it.
                    var resolvedPackageParameterValue = packageParameterValue with { Name = variableReference.Name };
                    usage.AddPackageParameterValue(resolvedPackageParameterValue);
                }
            }
        }
    }
}
