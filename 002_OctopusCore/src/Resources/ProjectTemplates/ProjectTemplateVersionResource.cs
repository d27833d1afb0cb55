/*
 * Describes a published version of a project template and converts a domain ProjectTemplateVersion
 * into it. Name, slug, description, icon and steps come from the version's ProjectTemplate, while
 * Git ref, commit, version, date and release notes come from the version itself. Each step
 * snapshot goes through ToProjectTemplateStepResource, which maps its actions through private
 * helpers that in turn map packages, container and properties. Enum values cross over as their
 * string form, parsed into the resource enums by ToEnum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Extensions;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Icons;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Resources.ProjectTemplates
{
    public class ProjectTemplateVersionResource
    {
        public ProjectTemplateVersionResource(
            ProjectTemplateVersionId id,
            string name,
            string slug,
            string description,
            string gitRef,
            GitCommit gitCommit,
            string version,
            DateTimeOffset publishedDate,
            string releaseNotes,
            bool isPreRelease,
            IconResource icon,
            List<DeploymentStepResource> steps
        )
        {
            Id = id;
            Name = name;
            Slug = slug;
            Description = description;
            GitRef = gitRef;
            GitCommit = gitCommit;
            Version = version;
            PublishedDate = publishedDate;
            ReleaseNotes = releaseNotes;
            IsPreRelease = isPreRelease;
            Icon = icon;
            Steps = steps;
        }

        /// <summary>
        /// Leaves every field at its default except Steps, which starts as an empty list.
        /// </summary>
        public ProjectTemplateVersionResource()
        {
            Steps = new List<DeploymentStepResource>();
        }
        public ProjectTemplateVersionId Id { get; set; }
        public string Name { get; set; }
        public string Slug { get; set; }
        public string Description { get; set; }
        public string GitRef { get; set; }
        public GitCommit GitCommit { get; set; }
        public string Version { get; set; }
        public DateTimeOffset PublishedDate { get; set; } 
        public string ReleaseNotes { get; set; }
        public bool IsPreRelease { get; set; }
        public IconResource Icon { get; set; }
        public IList<DeploymentStepResource> Steps { get; set; }
    }

    public static class ProjectTemplateVersionResourceExtensionMethods
    {
        /// <summary>
        /// ProjectTemplate, GitRef and the template's Steps are dereferenced without null checks,
        /// so they must be present. Only the icon may be missing, in which case Icon is null. The
        /// version number is flattened to a string with ToString.
        /// </summary>
        public static ProjectTemplateVersionResource ToProjectTemplateVersionResource(
            this ProjectTemplateVersion projectTemplateVersion)
            => new ProjectTemplateVersionResource(
                projectTemplateVersion.Id,
                projectTemplateVersion.ProjectTemplate.Name,
                projectTemplateVersion.ProjectTemplate.Slug.Value,
                projectTemplateVersion.ProjectTemplate.Description,
                projectTemplateVersion.GitRef.Value,
                projectTemplateVersion.GitCommit,
                projectTemplateVersion.Version.ToString(),
                projectTemplateVersion.PublishedDate,
                projectTemplateVersion.ReleaseNotes,
                projectTemplateVersion.IsPreRelease,
                projectTemplateVersion.ProjectTemplate.Icon?.ToIconResource(),
                projectTemplateVersion.ProjectTemplate.Steps.Select(s => s.ToProjectTemplateStepResource())
                    .ToList()
            );

        /// <summary>
        /// Builds the step shell first and then appends its actions in source order. Condition,
        /// StartTrigger and PackageRequirement are each turned into a string and parsed into the
        /// matching resource enum, so the snapshot's value names decide the result.
        /// </summary>
        public static DeploymentStepResource ToProjectTemplateStepResource(
            this ProjectTemplateStepSnapshot step)
        {
            var result = new DeploymentStepResource
            {
                Id = step.Id,
                Name = step.Name,
                Slug = step.Slug,
                Condition = step.Condition.ToString().ToEnum<DeploymentStepCondition>(),
                StartTrigger = step.StartTrigger.ToString().ToEnum<DeploymentStepStartTrigger>(),
                PackageRequirement = step.PackageRequirement.ToString().ToEnum<DeploymentStepPackageRequirement>()
            };

            // AddRange fills the Actions collection the new step already holds instead of
            // assigning a new one.
            result.Actions.AddRange(step.Actions.Select(a => a.ToDeploymentActionResource()).ToList());

            return result;
        }

        /// <summary>
        /// Copies the scalar fields one to one and wraps the mapped package references in a new
        /// PackageReferenceCollectionResource. It then maps the container and adds each property
        /// with its key unchanged and its value converted by PropertyValueMapping.ToResource.
        /// </summary>
        static CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource
            ToDeploymentActionResource(this ProjectTemplateActionSnapshot action)
        {
            var result = new CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentActionResource();

            result.Id = action.Id;
            result.Name = action.Name;
            result.Slug = action.Slug;
            result.ActionType = action.ActionType;
            result.Notes = action.Notes;
            result.IsDisabled = action.IsDisabled;
            result.IsRequired = action.IsRequired;
            result.Packages = new PackageReferenceCollectionResource(action.Packages
                .Select(p => p.ToPackageReferenceResource()));
            // The container mapping reads the snapshot's members directly, so a null container
            // throws here.
            result.Container = action.Container.ToDeploymentActionContainerResource();

            result.Properties.AddRange(
                action.Properties.Select(p => {
                        return new KeyValuePair<string, PropertyValueResource>(p.Key,
                            Octopus.Core.Model.PropertyValueMapping.ToResource(p.Value));
                    })
                    .ToList());

            return result;
        }

        /// <summary>
        /// The snapshot's FeedIdOrName value is copied unchanged into FeedId.
        /// </summary>
        static CalvaDor.MessageContracts.Features.Projects.DeploymentActionContainerResource
            ToDeploymentActionContainerResource(this ProjectTemplateDeploymentActionContainerSnapshot container)
            => new CalvaDor.MessageContracts.Features.Projects.DeploymentActionContainerResource()
            {
                Image = container.Image,
                FeedId = container.FeedIdOrName,
                GitUrl = container.GitUrl,
                Dockerfile = container.Dockerfile
            };

        /// <summary>
        /// Only the icon's Id and Color are carried into the resource.
        /// </summary>
        static IconResource ToIconResource(this Core.Model.Icons.Icon icon) =>
            new(icon.Id, icon.Color);
    }
}
