/*
 * Turns a stored deployment action into its API resource. It copies scalar fields, container
 * settings and any community template snapshot, then fills the scoping lists, tenant tags,
 * properties, packages and git dependencies. Actions backed by a step package use the step package
 * store twice. The first lookup may move the shown version to a newer release in the same major
 * line. The second lists the latest version of each major line. Other actions keep their stored
 * version and get a null version list. Tenant tag ids become canonical names through the tag name
 * mapper, or stay raw when no name is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.Web.Mapping;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Mappings;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using CalvaDor.Extensibility.HostServices.Model;
using Octopus.Core.Resources;

namespace Octopus.Core.Mapping.Mappings.DeploymentProcessMappings
{
    /// <summary>
    /// Holds no per-call state, so one instance can map any number of actions. The step resource
    /// creator calls it once per action of a step.
    /// </summary>
    internal class CreateDeploymentActionResourceFromDeploymentAction : ICreateDeploymentActionResourceFromDeploymentAction
    {
        /// <summary>
        /// Supplies the available versions for step-package actions, both for the in-major upgrade
        /// and for the list of latest versions per major line.
        /// </summary>
        readonly IStepPackageStore stepPackageStore;
        /// <summary>
        /// Resolves a tenant tag id to its canonical name while tenant tags are mapped.
        /// </summary>
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateDeploymentActionResourceFromDeploymentAction(IStepPackageStore stepPackageStore, ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.stepPackageStore = stepPackageStore;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        /// <summary>
        /// Builds the resource in two stages. Fields that can be set directly go into the object
        /// initializer. The collections owned by the resource are filled afterwards from the
        /// source.
        /// </summary>
        public DeploymentActionResource Create(DeploymentAction source)
        {
            // StepPackageVersion may be raised to a newer minor or patch release, while
            // LastSavedStepPackageVersion always keeps the stored value, so the two differ exactly
            // when an upgrade is available. Condition is converted by enum member name through
            // ToString, so both enums need matching names. Inputs is cast to JObject only for
            // step-package actions. A snapshot parameter with no default value gets an empty,
            // non-sensitive value. DisplaySettings is copied into a new dictionary, so the
            // resource does not share the snapshot's dictionary instance.
            var deploymentActionResource = new DeploymentActionResource
            {
                Id = source.Id,
                ActionType = source.ActionType,
                Name = source.Name,
                Slug = source.Slug,
                Notes = source.Notes,
                WorkerPoolId = source.WorkerPoolIdOrName,
                WorkerPoolVariable = source.WorkerPoolVariable,
                IsDisabled = source.IsDisabled,
                CanBeUsedForProjectVersioning = source.CanBeUsedForProjectVersioning,
                IsRequired = source.IsRequired,
                Container = new DeploymentActionContainerResource
                {
                    Image = source.Container.Image?.Trim(),
                    FeedId = source.Container.FeedIdOrName,
                    GitUrl = source.Container.GitUrl,
                    Dockerfile = source.Container.Dockerfile
                },
                EnvironmentsVariable = source.EnvironmentsVariable,
                ExcludedEnvironmentsVariable = source.ExcludedEnvironmentsVariable,
                TenantTagsVariable = source.TenantTagsVariable,
                ChannelsVariable = source.ChannelsVariable,
                Condition = source.Condition.ToString().ToEnum<DeploymentActionCondition>(),
                StepPackageVersion =
                    source.IsFromStepPackage()
                        ? SetVersionAccordingToAvailabilityOfMatchingMinorVersions(source.StepPackageId, source.StepPackageVersion, stepPackageStore)
                        : source.StepPackageVersion,
                LastSavedStepPackageVersion = source.StepPackageVersion,

                AvailableStepPackageVersions = source.IsFromStepPackage()
                    ? stepPackageStore.TryGetLatestVersionsForAllMajorVersions(source.StepPackageId, out var versions) ? versions : Array.Empty<string>()
                    : null,

                Inputs = source.IsFromStepPackage() ? new StepPackageInputsResource((Newtonsoft.Json.Linq.JObject)source.Inputs.Value) : null,
                CommunityActionTemplateSnapshot = source.CommunityActionTemplateSnapshot == null
                    ? null
                    : new CommunityActionTemplateSnapshotResource
                    {
                        Id = source.CommunityActionTemplateSnapshot.Id.Value,
                        Version = source.CommunityActionTemplateSnapshot.Version,
                        Parameters = source.CommunityActionTemplateSnapshot.Parameters.Select(p => new ActionTemplateParameterResource()
                        {
                            Id = p.Id,
                            Name = p.Name,
                            Label = p.Label,
                            HelpText = p.HelpText,
                            DefaultValue = new PropertyValueResource(p.DefaultValue?.Value ?? "", p.DefaultValue?.IsSensitive ?? false),
                            DisplaySettings = new Dictionary<string, string>(p.DisplaySettings)
                        }).ToArray()
                    }
            };

            // The environment, excluded-environment and channel lists are replaced on collections
            // the resource already owns, not assigned to new ones.
            deploymentActionResource.Environments.ReplaceAll(source.Environments);
            deploymentActionResource.ExcludedEnvironments.ReplaceAll(source.ExcludedEnvironments);
            deploymentActionResource.Channels.ReplaceAll(source.Channels);
            // Each tag id is turned into a canonical name where possible, then wrapped as a
            // TagCanonicalIdOrName. The resulting list can therefore mix names with raw ids that
            // could not be resolved.
            deploymentActionResource.TenantTags.ReplaceAll(source.TenantTags.Select(t =>
            {
                try
                {
                    // A null result from the mapper also falls back to the raw tag value. Together
                    // with the catch below, one unresolvable tag never stops the action from being
                    // mapped.
                    return canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t.Value) ?? t.Value;
                }
                catch (Exception)
                {
                    //Potentially not all spaces have all tag sets.
                    return t.Value;
                }
            }).Select(tag => new TagCanonicalIdOrName(tag)));
            // Properties are appended to the resource's existing collection, while Packages on the
            // next line is replaced by a newly built collection.
            deploymentActionResource.Properties.AddRange(source.Properties.MapToResources());
            deploymentActionResource.Packages = source.Packages.ToPackageReferenceCollectionResource();
            deploymentActionResource.GitDependencies.ReplaceAll(source.GitDependencies.Select(gr => gr.ToGitDependencyResource()));

            return deploymentActionResource;
        }

        /// <summary>
        /// Returns the newest release in the configured major line when it is strictly higher than
        /// the configured version. For example, configured 1.2.0 with a latest 1 major release of
        /// 1.4.1 gives 1.4.1. A latest release of 1.2.0, or none at all, keeps 1.2.0.
        /// </summary>
        private static string? SetVersionAccordingToAvailabilityOfMatchingMinorVersions(string stepPackageId, string? configuredVersion, IStepPackageStore stepPackageStore)
        {
            // An action with no saved version stays without one, and no store lookup is made.
            if (configuredVersion == null)
                return null;

            var semanticConfiguredVersion = Octopus.Versioning.Semver.SemVerFactory.CreateVersion(configuredVersion);
            // Only the major component selects which line to check, so an upgrade never crosses a
            // major version. For example, 1.x never becomes 2.0.
            var latestVersion = stepPackageStore.TryGetLatestVersionForMajorVersion(stepPackageId, semanticConfiguredVersion.Major);

            //we want to upgrade the version to the latest version if a non-breaking change is available
            return latestVersion is not null && Octopus.Versioning.Semver.SemVerFactory.CreateVersion(latestVersion) > semanticConfiguredVersion
                ? latestVersion
                : configuredVersion;
        }
    }
}
